/*
 * Downloads two JSON files over HTTP and keeps them on disk: the account file from
 * SetupInfo.Current.url and the gray-release role file from GrayUrl. Each download streams the
 * response into a local file, reads that file back and deserializes it into a string-keyed
 * dictionary. Account data goes into SetupInfo.Current.config_dic and is followed by
 * PostClient.SetTokenOrSign. Role data is handed to InstallVersion. The instance path
 * (DownLoadAccountConfig, DownloadFile, downLoadOver) ends by raising SureDelegate, while the
 * static CompleteDownConfigFile returns a bool instead. Network, disk and JSON errors are
 * swallowed in DownloadFile, downLoadOver and DownLoadAppConfig, and turn into false in
 * CompleteDownConfigFile.
 */
using AutoXSetup.ViewModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Policy;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.FileIO;
using Microsoft.VisualBasic.Logging;
using AutoXSetup.Help;
using AutoXSetup.Common;
using AutoXSetup.Until;
using AutoXSetup.Models;

namespace AutoXSetup.Accounts
{
    //账号本地化帮助类
    public class AccountConfig
    {

        /// <summary>
        /// Callback signature for SureDelegate: no arguments and no result. It fires only after
        /// downLoadOver has stored the parsed account data.
        /// </summary>
        public delegate void AccountConfigDelegate();
        #region 属性
        //确认委托
        public AccountConfigDelegate SureDelegate { set; get; }

        //灰度本地化文件名
        public static string SaveRoleFileName = SetupInfo.Current.GrayRoleFileName ?? "";

        //灰度版本化文件路径
        public static string locationRolePath = Utils.CreateUserRoleFilePath(SaveRoleFileName, SetupInfo.Current.Role_OutermostFolder);

        #endregion

        #region 方法
        public void DownLoadAccountConfig()
        {
            // Uses the account URL and account file path from SetupInfo; FileMode.Create
            // overwrites any earlier copy on each call.
            DownloadFile(SetupInfo.Current.url, SetupInfo.Current.AccountLocationPath);
        }

        /// <summary>
        /// downLoadOver always reads SetupInfo.Current.AccountLocationPath, not locationPath, so
        /// the data it parses comes from this download only when both paths are the same, as they
        /// are when called from DownLoadAccountConfig.
        /// </summary>
        public void DownloadFile(string url, string locationPath)
        {

            // Any failure here (bad URL, HTTP error status, I/O) ends in the empty catch, so
            // downLoadOver is skipped and SureDelegate does not fire.
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                //获取服务器模拟响应对象
                using HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                using Stream st = response.GetResponseStream();   //获取数据流
                using Stream so = new FileStream(locationPath, FileMode.Create);   //构造一个文件流
                // Copies in 2 KB chunks until Read returns 0.
                byte[] by = new byte[2048];
                // Read returns the bytes actually read, at most 2048, and returns 0 only at end of
                // stream; for example, a 5000-byte body is written as 2048 + 2048 + 904.
                int osize = st.Read(by, 0, by.Length);
                while (osize > 0)
                {
                    so.Write(by, 0, osize);
                    osize = st.Read(by, 0, by.Length);
                }
                // Both streams are closed before downLoadOver so the file can be opened again for
                // reading; the using declarations alone would keep it open until this method
                // returns.
                so.Close();
                st.Close();

                downLoadOver();

            }
            catch (Exception)
            {

            }
        }
        /// <summary>
        /// If the saved account file is missing, nothing happens. A parse error rethrown by
        /// JsonToDictionary is swallowed here, so the delegate is then not called.
        /// </summary>
        public void downLoadOver()
        {
            try
            {
                if (System.IO.File.Exists(SetupInfo.Current.AccountLocationPath))
                {
                    string data = System.IO.File.ReadAllText(SetupInfo.Current.AccountLocationPath, System.Text.Encoding.UTF8);
                    Dictionary<string, object> config_dic = JsonToDictionary(data);
                    SetupInfo.Current.config_dic = config_dic;
                    // Called only after config_dic holds the freshly parsed account data.
                    PostClient.SetTokenOrSign();//将账号中的signseret和token信息上传上去
                    if (SureDelegate != null)
                    {
                        SureDelegate?.Invoke();
                    }

                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// JSON objects, including nested ones, come back as Dictionary&lt;string, object&gt;
        /// values.
        /// </summary>
        public Dictionary<string, object> JsonToDictionary(string jsonData)
        {

            JavaScriptSerializer scriptSerializer = new JavaScriptSerializer();

            try
            {
                return scriptSerializer.Deserialize<Dictionary<string, object>>(jsonData);
            }
            catch (Exception ex)
            {
                // A deserialization failure is rethrown as a plain Exception that carries only the
                // original message.
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// 账号请求灰度文件接口
        /// </summary>
        /// <param name="isGetDownLoad">false传过来的Configrole是灰度值，true传过来的是下载链接</param>
        public static void DownLoadAppConfig(bool isGetDownLoad = false)
        {
            try
            {
                // Once the gray JSON exists locally it is reused as is; it is fetched from GrayUrl
                // only when it is absent.
                if (System.IO.File.Exists(SetupInfo.Current.GrayRoleLocationPath))
                {
                    string data = System.IO.File.ReadAllText(SetupInfo.Current.GrayRoleLocationPath, System.Text.Encoding.UTF8);
                    JavaScriptSerializer scriptSerializer = new JavaScriptSerializer();
                    Dictionary<string, object> config_dic = scriptSerializer.Deserialize<Dictionary<string, object>>(data);
                    // locationRolePath (the .txt name from GrayRoleFileName) and
                    // GrayRoleLocationPath (the .json name) both sit in Role_OutermostFolder. With
                    // no saved .txt, the whole parsed config goes to SaveConfigFile.
                    if (!System.IO.File.Exists(locationRolePath))
                    {
                        InstallVersion.SaveConfigFile(config_dic, isGetDownLoad);
                    }
                    else
                    {
                        string locationData = System.IO.File.ReadAllText(locationRolePath, System.Text.Encoding.UTF8);
                        // Pulls config → version out of the JSON and turns every value into a
                        // string; for example, {"config":{"version":{"a":2}}} gives {"a":"2"}. A
                        // missing key or a null value throws and ends the method in the catch
                        // before ConfigRole is set.
                        InstallVersion.GetDownLoadURL(((config_dic["config"] as Dictionary<string, object>)["version"] as Dictionary<string, object>).ToDictionary(kvp => kvp.Key, kvp => kvp.Value.ToString()), locationData, isGetDownLoad);
                        // ConfigRole takes the saved text only after GetDownLoadURL returns
                        // without throwing.
                        SetupInfo.Current.ConfigRole = locationData;
                    }
                }
                else
                {
                    // First run: downloads the gray JSON to GrayRoleLocationPath with the same 2
                    // KB copy loop as DownloadFile, then reads it back and saves it.
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(SetupInfo.Current.GrayUrl);
                    //获取服务器模拟响应对象
                    using HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                    using Stream st = response.GetResponseStream();   //获取数据流
                    using Stream so = new FileStream(SetupInfo.Current.GrayRoleLocationPath, FileMode.Create);   //构造一个文件流
                    byte[] by = new byte[2048];
                    int osize = st.Read(by, 0, by.Length);
                    while (osize > 0)
                    {
                        so.Write(by, 0, osize);
                        osize = st.Read(by, 0, by.Length);
                    }
                    // Closed before File.Exists and ReadAllText below so the written file can be
                    // opened again.
                    so.Close();
                    st.Close();
                    if (System.IO.File.Exists(SetupInfo.Current.GrayRoleLocationPath))
                    {
                        string data = System.IO.File.ReadAllText(SetupInfo.Current.GrayRoleLocationPath, System.Text.Encoding.UTF8);
                        JavaScriptSerializer scriptSerializer = new JavaScriptSerializer();
                        Dictionary<string, object> config_dic = scriptSerializer.Deserialize<Dictionary<string, object>>(data);
                        InstallVersion.SaveConfigFile(config_dic, isGetDownLoad);
                    }




                }
            }
            catch (Exception)
            {

            }

        }


        /// <summary>
        /// 下载准备好之后，账户文件信息写进本地化后，真实读出
        /// </summary>
        /// <returns></returns>
        public static bool CompleteDownConfigFile()
        {
            //下载服务器账号配置文件到本地
            try
            {
                // Same steps as DownloadFile followed by downLoadOver, except that SureDelegate is
                // not raised and the outcome is returned. True means the file was written, parsed
                // and published to config_dic.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(SetupInfo.Current.url);
                //获取服务器模拟响应对象
                using HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                using Stream st = response.GetResponseStream();   //获取数据流
                using Stream so = new FileStream(SetupInfo.Current.AccountLocationPath, FileMode.Create);   //构造一个文件流
                byte[] by = new byte[2048];
                int osize = st.Read(by, 0, by.Length);
                while (osize > 0)
                {
                    so.Write(by, 0, osize);
                    osize = st.Read(by, 0, by.Length);

                }
                so.Close();
                st.Close();
                //读取本地文件，获取账号相关信息
                if (System.IO.File.Exists(SetupInfo.Current.AccountLocationPath))
                {
                    string data = System.IO.File.ReadAllText(SetupInfo.Current.AccountLocationPath, System.Text.Encoding.UTF8);

                    JavaScriptSerializer scriptSerializer = new JavaScriptSerializer();
                    Dictionary<string, object> account_dic = scriptSerializer.Deserialize<Dictionary<string, object>>(data);
                    // Replaces any earlier account dictionary as a whole; there is no merge with
                    // previous values.
                    SetupInfo.Current.config_dic = account_dic;
                    PostClient.SetTokenOrSign();//将账号中的signseret和token信息上传上去
                    return true;
                }
                else
                {
                    // Reached only if the file is gone between the write above and this check.
                    return false;
                }


            }
            catch (Exception)
            {
                // Any network, file or JSON error gives false, including a failure after the file
                // was only partly written.
                return false;
            }

        }
        #endregion

    }
}
