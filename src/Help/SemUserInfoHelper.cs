/*
 * Builds analytics event payloads. GetAnalysisData wraps an event name and its parameters with a
 * per-process session ID, a Unix timestamp and a standard block of user, app, device and geo data.
 * That block is built once and then reused. On every call, AddUserKid merges more values into the
 * user block "u" from SendNetPowerTools.SemDic, the role file and SetupInfo's host fields. Each
 * key is added only when absent, so the first value stays. ClipStringToShort caps the merged
 * strings at 500 characters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using AutoXSetup.Accounts;
using AutoXSetup.Common;
using AutoXSetup.Models;
using Microsoft.VisualBasic.Devices;
using Newtonsoft.Json;

namespace AutoXSetup.Help
{
    public class SemUserInfoModel
    {
        public string Groupid { get; set; }
        public string Y_adid { get; set; }
        public string FName { get; set; }
        public string Planid { get; set; }
        public string ID { get; set; }
        public string keywordid { get; set; }
        public string ad_id { get; set; }
        public string cid { get; set; }
        public string yclid { get; set; }
        public string gclid { get; set; }
    }

    internal class AnalysisData
    {
        /// <summary>
        /// These statics are set once when the class is first used, so SessionID stays the same for
        /// the whole process.
        /// </summary>
        private static string AppName = SetupInfo.Current.PackageName;
        private static string AppVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
        private static string SessionID = Guid.NewGuid().ToString();
        public static string AppChannelName = SetupInfo.Current.Platform.ToString();
        /// <summary>
        /// Counts every GetAnalysisData call in the process, including calls that later throw.
        /// </summary>
        private static int TotalEventCount = 0;
        private static Dictionary<string, object> StandardData = null;

        /// <summary>
        /// Changes the caller's eventParams by adding "active_tag" and "totalCount". Dictionary.Add
        /// throws if either key is already there, so a params dictionary cannot be passed twice. On
        /// the third call, totalCount is "3". The result is a shallow copy of the standard data, so
        /// the nested "u" dictionary is the cached object itself.
        /// </summary>
        public static Dictionary<string, object> GetAnalysisData(string eventName, Dictionary<string, object> eventParams)
        {
            TotalEventCount++;
            eventParams.Add("active_tag", "yes");
            eventParams.Add("totalCount", TotalEventCount.ToString());

            Dictionary<string, object> dictionary = new Dictionary<string, object>(GetStandardData())
            {
                { "s", SessionID }, // 会话ID
                { "en", eventName } // 事件名
            };
            // Built from local time with its offset, so the value is standard Unix epoch seconds.
            long timeStamp = new DateTimeOffset(DateTime.Now).ToUnixTimeSeconds();

            dictionary.Add("et", timeStamp);
            dictionary.Add("ep", eventParams);
            return dictionary;
        }

        /// <summary>
        /// The block is built only on the first call, but AddUserKid runs on every call so late
        /// SemDic or host values can still reach "u".
        /// </summary>
        private static Dictionary<string, object> GetStandardData()
        {
            if (StandardData == null)
            {
                StandardData = new Dictionary<string, object>
                {
                    { "u", GetUserInfoData() }, // 用户信息
                    { "a", GetAppInfoData() }, // 应用信息
                    { "d", GetDeviceInfoData() }, // 设备信息
                    { "id", Convert.ToBase64String((from v in LocalInfoReader.Instance.MACAddress + AppName select (byte)v).ToArray()) }, // 用户ID
                    { "c", AppChannelName }, // 渠道
                    { "g", GetGeoInfoData() } // GPS信息
                };
            }
            AddUserKid();
            return StandardData;
        }

        private static Dictionary<string, object> GetAppInfoData()
        {
            Dictionary<string, object> dictionary = new Dictionary<string, object>();
            // Any exception returns the entries added so far.
            try
            {
                dictionary.Add("ad", AppName); // 应用名
                dictionary.Add("av", AppVersion); // 应用版本
                dictionary.Add("vc", AppVersion); // 资源版本
                dictionary.Add("ns", AppChannelName); // 产品渠道
                dictionary.Add("fa", AppChannelName); // 包来源
                dictionary.Add("g", "true"); // 特性开关，是否允许设备上传Google资源
                dictionary.Add("sm", GetMD5WithString(AppName)); // 安装包唯一标识（可用于追溯安装包来源。备注1）
                return dictionary;
            }
            catch (Exception)
            {
                return dictionary;
            }
        }

        private static Dictionary<string, object> GetUserInfoData()
        {
            try
            {
                Dictionary<string, object> dictionary = new Dictionary<string, object>
                {
                    { "ip", LocalInfoReader.Instance.IPAddress } // IP地址
                };
                AddOfficialFileNameToUserInfo(dictionary);
                // Added after the official file name, so "v" is "false" in every user block built
                // here.
                dictionary.Add("v", "false"); // 是否为设备第一次安装
                return dictionary;
            }
            catch (Exception)
            {
                // The fallback has no "fName". AddUserKid adds it later if SemDic has one.
                return new Dictionary<string, object>
                {
                    { "ip", LocalInfoReader.Instance.IPAddress }, // IP地址
                    { "v", "false" } // 是否为设备第一次安装
                };
            }
        }

        private static Dictionary<string, object> GetDeviceInfoData()
        {
            Dictionary<string, object> dictionary = new Dictionary<string, object>();
            // "fi" and "lu" both get the time this block was built. Since the standard data is
            // cached, that is the first event of the process.
            long timeStamp = new DateTimeOffset(DateTime.Now).ToUnixTimeSeconds();

            // The same MAC address value fills "d", "o" and "w".
            dictionary.Add("d", LocalInfoReader.Instance.MACAddress); // android.id
            dictionary.Add("o", LocalInfoReader.Instance.MACAddress); // oaid
            dictionary.Add("w", LocalInfoReader.Instance.MACAddress); // GAID

            dictionary.Add("c", LocalInfoReader.Instance.Category); // 设备类别
            dictionary.Add("os", LocalInfoReader.Instance.OS); // 操作系统
            dictionary.Add("ov", LocalInfoReader.Instance.OSVersion); // 操作系统版本
            dictionary.Add("lg", LocalInfoReader.Instance.Language); // 设备语言
            dictionary.Add("db", LocalInfoReader.Instance.DeviceBrand); // 设备品牌
            dictionary.Add("dm", LocalInfoReader.Instance.DeviceModels); // 设备型号
            dictionary.Add("pm", LocalInfoReader.Instance.PhysicalMemory); // 设备物理存储，单位为 MB
            dictionary.Add("sh", LocalInfoReader.Instance.ScreenHeight); // 设备屏幕高度
            dictionary.Add("sw", LocalInfoReader.Instance.ScreenWidth); // 设备屏幕宽度

            dictionary.Add("s", "2"); // 设备屏幕方向 1横向 2竖向
            dictionary.Add("fi", timeStamp); // 设备第一次安装时间
            dictionary.Add("lu", timeStamp); // 设备最后一次安装时间
            dictionary.Add("biosUuid", LocalInfoReader.Instance.Uuid); // biosUuid
            dictionary.Add("cpuId", LocalInfoReader.Instance.CpuId); // cpuid
            dictionary.Add("machineGuid", LocalInfoReader.Instance.MachineGUID); // machineGuid

            return dictionary;
        }

        private static Dictionary<string, object> GetGeoInfoData()
        {
            Dictionary<string, object> dictionary = new Dictionary<string, object>
            {
                { "z", LocalInfoReader.Instance.TimeZone }, // 时区
                { "c", LocalInfoReader.Instance.Country } // 国家
            };
            return dictionary;
        }

        /// <summary>
        /// Requires StandardData to be built. Called before that, TryGetValue throws
        /// NullReferenceException, which the outer catch swallows, so nothing happens. The "u"
        /// dictionary is changed in place, and the Remove and Add calls store the same object
        /// again.
        /// </summary>
        public static void AddUserKid()
        {
            try
            {
                StandardData.TryGetValue("u", out var value);
                Dictionary<string, object> dictionary = (Dictionary<string, object>)value;
                AddOfficialFileNameToUserInfo(dictionary);
                try
                {
                    // 兼容以前的逻辑
                    var rolePath = AccountConfig.locationRolePath;
                    // A missing or unreadable role file is skipped without affecting the other
                    // merges.
                    string package_rule = File.ReadAllText(rolePath, Encoding.UTF8);
                    if (!string.IsNullOrEmpty(package_rule) && !dictionary.ContainsKey("package_rule"))
                    {
                        dictionary.Add("package_rule", ClipStringToShort(package_rule));
                    }
                }
                catch (Exception) { }
                // The SemDic block runs only until "kid" has been added. If SemDic has no keyword
                // ID, later calls try again and can pick up data loaded afterwards.
                if (!dictionary.ContainsKey("kid"))
                {
                    if (SendNetPowerTools.SemDic != null && SendNetPowerTools.SemDic.Keys.Count > 0)
                    {
                        // TryGetSemValue ignores case, so the first probe already matches any
                        // casing of "keywordid".
                        if (TryGetSemValue("keywordId", out var kid) ||
                            TryGetSemValue("keywordid", out kid) ||
                            TryGetSemValue("KeyWordID", out kid))
                        {
                            dictionary.Add("kid", ClipStringToShort(kid));
                        }
                        // These lookups are case-sensitive, unlike the kid lookup. A key already
                        // merged by an earlier call is kept.
                        if (SendNetPowerTools.SemDic.ContainsKey("groupid") && !dictionary.ContainsKey("groupid"))
                        {
                            dictionary.Add("groupid", ClipStringToShort(SendNetPowerTools.SemDic["groupid"]));
                        }
                        if (SendNetPowerTools.SemDic.ContainsKey("planid") && !dictionary.ContainsKey("planid"))
                        {
                            dictionary.Add("planid", ClipStringToShort(SendNetPowerTools.SemDic["planid"]));
                        }
                        if (SendNetPowerTools.SemDic.ContainsKey("keywordid") && !dictionary.ContainsKey("keywordid"))
                        {
                            dictionary.Add("keywordid", ClipStringToShort(SendNetPowerTools.SemDic["keywordid"]));
                        }
                        if (SendNetPowerTools.SemDic.ContainsKey("y_adid") && !dictionary.ContainsKey("y_adid"))
                        {
                            dictionary.Add("y_adid", ClipStringToShort(SendNetPowerTools.SemDic["y_adid"]));
                        }
                        if (SendNetPowerTools.SemDic.ContainsKey("yclid") && !dictionary.ContainsKey("yclid"))
                        {
                            dictionary.Add("yclid", ClipStringToShort(SendNetPowerTools.SemDic["yclid"]));
                        }
                        if (SendNetPowerTools.SemDic.ContainsKey("fName"))
                        {
                            // An "fName" already present, such as one set by
                            // AddOfficialFileNameToUserInfo on the official platform, takes
                            // precedence over the SemDic value.
                            if (!dictionary.ContainsKey("fName"))
                            {
                                dictionary.Add("fName", ClipStringToShort(SendNetPowerTools.SemDic["fName"]));
                            }
                        }
                    }

                    StandardData.Remove("u");
                    StandardData.Add("u", dictionary);
                }

                // Done outside the "kid" gate, so host values set in SetupInfo after "kid" was
                // added still get merged, each at most once.
                bool hostTrackingUpdated = false;
                if (!string.IsNullOrEmpty(SetupInfo.Current.DownloadCdnRole) &&
                    !dictionary.ContainsKey("host_ab"))
                {
                    dictionary.Add("host_ab", ClipStringToShort(SetupInfo.Current.DownloadCdnRole));
                    hostTrackingUpdated = true;
                }

                if (!string.IsNullOrEmpty(SetupInfo.Current.BunnyHostResult) &&
                    !dictionary.ContainsKey("host_fail"))
                {
                    dictionary.Add("host_fail", ClipStringToShort(SetupInfo.Current.BunnyHostResult));
                    hostTrackingUpdated = true;
                }

                if (hostTrackingUpdated)
                {
                    StandardData.Remove("u");
                    StandardData.Add("u", dictionary);
                }
            }
            catch (Exception) 
            { }
        }

        /// <summary>
        /// Unlike the other merges, this overwrites an existing "fName", but only on the Official
        /// platform and only with a non-blank clipped value.
        /// </summary>
        private static void AddOfficialFileNameToUserInfo(Dictionary<string, object> data)
        {
            if (SetupInfo.Current.Platform != PublishPlatform.Official ||
                !TryGetSemValue("fName", out var fileName))
            {
                return;
            }

            string shortFileName = ClipStringToShort(fileName);
            if (!string.IsNullOrWhiteSpace(shortFileName))
            {
                data["fName"] = shortFileName;
            }
        }

        /// <summary>
        /// Linear scan that ignores case. When several keys differ only by case, the first in
        /// enumeration order wins.
        /// </summary>
        private static bool TryGetSemValue(string key, out object value)
        {
            value = null;
            if (SendNetPowerTools.SemDic == null || string.IsNullOrEmpty(key))
            {
                return false;
            }
            foreach (var pair in SendNetPowerTools.SemDic)
            {
                if (string.Equals(pair.Key, key, StringComparison.OrdinalIgnoreCase))
                {
                    value = pair.Value;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 字符串转MD5
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        public static string GetMD5WithString(string source)
        {
            // Gives 32 lowercase hex characters. Each byte is padded to two digits, so 0x0A
            // becomes "0a". The final PadLeft has no effect because 16 bytes always give 32
            // characters. A null source throws.
            MD5CryptoServiceProvider md5CryptoServiceProvider = new MD5CryptoServiceProvider();
            byte[] bytes = Encoding.UTF8.GetBytes(source);
            byte[] array = md5CryptoServiceProvider.ComputeHash(bytes, 0, bytes.Length);
            md5CryptoServiceProvider.Clear();
            string text = string.Empty;
            for (int i = 0; i < array.Length; i++)
            {
                text += Convert.ToString(array[i], 16).PadLeft(2, '0');
            }
            text = text.PadLeft(32, '0');
            return text;
        }

        /// <summary>
        /// 创建渠道版本
        /// </summary>
        /// <param name="versionCode"></param>
        /// <returns></returns>
        public static string ChangeChannelVersionCode(string versionCode)
        {
            // Turns dots into dashes and adds the channel, so "1.2.3" with channel Official gives
            // "1-2-3-Official.vid". An empty string gives "-Official.vid", and null throws and
            // returns "source.vid".
            try
            {
                string temp = "";
                foreach (var item in versionCode.Split('.'))
                {
                    if (string.IsNullOrEmpty(temp))
                    {
                        temp = item;
                    }
                    else
                    {
                        temp = temp + "-" + item;
                    }
                }
                temp = temp + "-" + AppChannelName;
                return temp + ".vid";
            }
            catch (Exception)
            {
                return "source.vid";
            }
        }

        /// <summary>
        /// 对于golang服务端数据接收 string类型max=500
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        public static string ClipStringToShort(object msg)
        {
            // A string longer than 500 characters is cut to 499, so 600 characters becomes 499,
            // while exactly 500 is kept. Null and empty input give "".
            try
            {
                string temp = msg != null ? msg.ToString() : null;
                if (!string.IsNullOrEmpty(temp))
                {
                    return temp.Length > 500 ? temp.Substring(0, 499) : temp;
                }
                return "";
            }
            catch (Exception)
            {
                return "";
            }
        }
    }
}
