/*
 * Fills the shared SendNetPowerTools.SemDic with advertisement data. It prefers a JSON file cached
 * in the account folder under the user's ApplicationData and calls PostClient.GetSEMInfoGoogleAds
 * only when no usable cache is found, saving the result back as JSON. A text file named
 * ZipAdvertisement + ".txt" records which executable name's JSON to load, so a later run under a
 * different executable name still finds the earlier cache. The Official platform takes a separate
 * path that also pins the executable name from the first run in ExeName.txt and writes it into the
 * data as "fName".
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Text;
using System.Threading.Tasks;
using AutoXSetup.Accounts;
using AutoXSetup.Common;
using AutoXSetup.Models;
using Newtonsoft.Json;

namespace AutoXSetup.Help
{
    public class AdsHelper
    {
        private static string ZipAdvertisement = "AutoClicker_Advertisement";
        public static string zipAdvertisementDataFilePath; // 存放广告信息的json文件
        /// <summary>
        /// Cached per process; once it is non-blank, InitializeOfficialFileName returns at once, so
        /// ExeName.txt is read at most once after a successful run.
        /// </summary>
        private static string officialFileName;

        /// <summary>
        /// Runs only on the Official platform. It takes the running executable's file name, then
        /// defers to ExeName.txt: a missing or blank file is written with the current name, and a
        /// non-blank one wins. For example, a first run as "Setup_a.exe" followed by a run as
        /// "Setup_b.exe" keeps "Setup_a.exe". File errors are swallowed.
        /// </summary>
        public static void InitializeOfficialFileName()
        {
            if (SetupInfo.Current.Platform != PublishPlatform.Official || !string.IsNullOrWhiteSpace(officialFileName))
            {
                return;
            }

            try
            {
                // Assigned before any file access, so if the later reads or writes throw, the
                // current executable name is still used.
                officialFileName = Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName);
                string accountPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), SetupInfo.Current.AccountFolder);
                Directory.CreateDirectory(accountPath);
                string fileNamePath = Path.Combine(accountPath, "ExeName.txt");
                string persistedFileName = File.Exists(fileNamePath) ? File.ReadAllText(fileNamePath, Encoding.UTF8).Trim() : null;
                if (string.IsNullOrWhiteSpace(persistedFileName))
                {
                    File.WriteAllText(fileNamePath, officialFileName, Encoding.UTF8);
                }
                else
                {
                    officialFileName = persistedFileName;
                }
            }
            catch (Exception) { }

            // Runs even when the try block failed. It creates an empty SemDic when none exists, so
            // "fName" can be added to a dictionary that later code reads.
            if (SendNetPowerTools.SemDic == null)
            {
                SendNetPowerTools.SemDic = new Dictionary<string, object>();
            }
            ApplyOfficialFileName(SendNetPowerTools.SemDic);
        }

        /// <summary>
        /// Does nothing while officialFileName is blank. It fills "fName" only when the key is
        /// missing or its value converts to a blank string, so a non-blank "fName" from the server
        /// or a cache is kept.
        /// </summary>
        private static void ApplyOfficialFileName(Dictionary<string, object> data)
        {
            if (string.IsNullOrWhiteSpace(officialFileName))
            {
                return;
            }

            if (!data.TryGetValue("fName", out var fileName) ||
                string.IsNullOrWhiteSpace(Convert.ToString(fileName)))
            {
                data["fName"] = officialFileName;
            }
        }

        private static bool TryLoadOfficialAdvertisement(string directory, string exeName)
        {
            try
            {
                string advertisementFilePath = Path.Combine(directory, Path.GetFileName(exeName) + ".json");
                if (!File.Exists(advertisementFilePath))
                {
                    return false;
                }

                var data = JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(advertisementFilePath));
                if (data == null || data.Count == 0)
                {
                    return false;
                }

                ApplyOfficialFileName(data);
                SendNetPowerTools.SemDic = data;
                zipAdvertisementDataFilePath = advertisementFilePath;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Tries three sources in order: the JSON named in the pointer file, then the running
        /// executable's own JSON, then a server fetch. The pointer file is rewritten with the
        /// current name whenever the first lookup fails.
        /// </summary>
        private static async Task GetOfficialAdvertisementByFileNameAsync()
        {
            InitializeOfficialFileName();
            try
            {
                // Cache files are keyed by the running process's name, not by officialFileName.
                string exeName = Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName);
                string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), SetupInfo.Current.AccountFolder);
                Directory.CreateDirectory(directory);

                string txtFilePath = Path.Combine(directory, ZipAdvertisement + ".txt");
                string zipAdName = File.Exists(txtFilePath) ? File.ReadAllText(txtFilePath).Trim() : null;

                if (!string.IsNullOrWhiteSpace(zipAdName) && TryLoadOfficialAdvertisement(directory, zipAdName))
                {
                    return;
                }

                // Written before the fetch, so the next run looks for exeName.json even if this
                // fetch returns nothing.
                File.WriteAllText(txtFilePath, exeName, Encoding.UTF8);
                if (TryLoadOfficialAdvertisement(directory, exeName))
                {
                    return;
                }

                var data = await Task.Run(() =>
                {
                    return PostClient.GetSEMInfoGoogleAds(exeName, 3);
                });
                // An empty or null result writes no file, keeps the existing SemDic and sends no
                // tracking event.
                if (data == null || data.Count == 0)
                {
                    return;
                }

                // Applied before saving, so the JSON written below already carries "fName".
                ApplyOfficialFileName(data);
                SendNetPowerTools.SemDic = data;

                string newAdvertisementFilePath = Path.Combine(directory, exeName + ".json");
                File.WriteAllText(newAdvertisementFilePath, JsonConvert.SerializeObject(data, Formatting.Indented), Encoding.UTF8);
                zipAdvertisementDataFilePath = newAdvertisementFilePath;
                SendNetPowerTools.TrackInstallerCheck("AdvertisementSaveSucess", "succ");
            }
            catch (Exception ex)
            {
                SendNetPowerTools.TrackInstallerCheck("AdvertisementSaveFail", ex.Message);
            }
        }

        /// <summary>
        /// async void: the caller cannot await this, so every path catches its own failures and
        /// reports them as AdvertisementSaveFail.
        /// </summary>
        public static async void GetAdvertisementByFileNameAsync()
        {
            if (SetupInfo.Current.Platform == PublishPlatform.Official)
            {
                await GetOfficialAdvertisementByFileNameAsync();
                return;
            }
            try
            {
                // 获取当前程序的全名
                string fullPath = Process.GetCurrentProcess().MainModule.FileName;

                // 获取当前程序的名称
                string fileName = Path.GetFileName(fullPath);
                string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), SetupInfo.Current.AccountFolder);
                // 判断文件夹是否存在
                if (!Directory.Exists(directory))
                {
                    // 创建文件夹
                    Directory.CreateDirectory(directory);
                }
                //判断广告信息txt文件是否存在
                string txtFilePath = Path.Combine(directory, ZipAdvertisement + ".txt");
                // Unlike the Official path, the pointer text is not trimmed, so the recorded name
                // must match the JSON file name exactly. If that JSON is missing, the pointer is
                // repointed to the current executable.
                if (!File.Exists(txtFilePath))
                {
                    File.WriteAllText(txtFilePath, fileName, Encoding.UTF8);
                }
                else
                {
                    string zipAdName = File.ReadAllText(txtFilePath);
                    //txt文件存在，就判断信息Json文件是否存在
                    if (File.Exists(Path.Combine(directory, zipAdName + ".json")))
                    {
                        zipAdvertisementDataFilePath = Path.Combine(directory, zipAdName + ".json"); //存在就返回
                        SendNetPowerTools.SemDic = JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(zipAdvertisementDataFilePath));
                        return;
                    }
                    else
                    {
                        //txt文件存在，json文件不存在，就更新信息，重新写入txt文件
                        File.WriteAllText(txtFilePath, fileName, Encoding.UTF8);
                    }
                }
                // Set before the file is known to exist, so a fetch that returns nothing still
                // leaves this path assigned.
                zipAdvertisementDataFilePath = Path.Combine(directory, fileName + ".json");

                //再判断广告信息json文件是否存在
                if (!File.Exists(zipAdvertisementDataFilePath))
                {
                    //拿Pull获取SEM信息
                    Dictionary<string, object> data = new Dictionary<string, object>();
                    await Task.Run(() =>
                    {
                        data = PostClient.GetSEMInfoGoogleAds(fileName, 3);
                    });
                    // A null or empty fetch result leaves SemDic as it was and reports nothing.
                    if (data != null && data.Count > 0)
                    {
                        string adInfo = JsonConvert.SerializeObject(data, Newtonsoft.Json.Formatting.Indented);
                        File.WriteAllText(zipAdvertisementDataFilePath, adInfo);//保存广告信息
                        try
                        {
                            // Reading back the saved file instead of reusing data gives SemDic the
                            // same JSON-deserialized value shapes as a cache loaded on a later
                            // run.
                            SendNetPowerTools.SemDic = JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(zipAdvertisementDataFilePath));//放入全局
                            SendNetPowerTools.TrackInstallerCheck("AdvertisementSaveSucess","succ");
                        }
                        catch (Exception)
                        {
                            SendNetPowerTools.TrackInstallerCheck("AdvertisementSaveFail", "");
                        }
                    }
                }
                else
                {
                    // 本程序的广告信息json文件已存在，直接放入全局
                    SendNetPowerTools.SemDic = JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(zipAdvertisementDataFilePath));
                }
            }
            catch (Exception ex)
            {
                SendNetPowerTools.TrackInstallerCheck("AdvertisementSaveFail", ex.Message);
            }
        }
    }
}
