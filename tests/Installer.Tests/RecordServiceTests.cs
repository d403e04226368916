using AutoXSetup.Common;
using AutoXSetup.Help;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Installer.Tests
{
    public class RecordServiceTests : IDisposable
    {
        private readonly BackEnd backEnd = new BackEnd();

        public RecordServiceTests()
        {
            SetupInfo.Current.ApiUrl = backEnd.Root + "/";
        }

        public void Dispose()
        {
            backEnd.Dispose();
        }

        [Fact]
        public void GetDowloadDataReadsTheRecordForTheName()
        {
            backEnd.Write("pull/record/getDownloadUrl/Setup_1.0.1.exe.json",
                "{\"Succ\":true,\"StatusCode\":200,\"Msg\":\"ok\",\"Data\":\"https://cdn.test/Setup_1.0.1.exe\",\"Time\":1700000000}");

            var data = DowloadHelp.GetDowloadData("Setup_1.0.1.exe");

            Assert.True(data.Succ);
            Assert.Equal(200, data.StatusCode);
            Assert.Equal("https://cdn.test/Setup_1.0.1.exe", data.Data);
            Assert.Equal(1700000000, data.Time);
        }

        [Fact]
        public async Task RetryHttpGetAsyncGivesUpAfterTheGivenAttempts()
        {
            var watch = Stopwatch.StartNew();

            var error = await Assert.ThrowsAsync<HttpRequestException>(() =>
                new ApiHelper(SetupInfo.Current.ApiUrl).RetryHttpGetAsync("pull/record/getDownloadUrl", new RequestParameters<string>("none.exe"), 2));

            Assert.Contains("(2)", error.Message);
            Assert.True(watch.Elapsed >= TimeSpan.FromSeconds(3.9));
        }

        [Fact]
        public void AdvertisementIsFetchedOnceThenServedFromItsFile()
        {
            string exeName = Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName);
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), SetupInfo.Current.AccountFolder);
            string cache = Path.Combine(folder, exeName + ".json");
            File.Delete(cache);
            File.Delete(Path.Combine(folder, "AutoClicker_Advertisement.txt"));
            backEnd.Write("pull/record/getSemInfo/" + exeName + ".json", "{\"keywordId\":\"" + BackEnd.Keyword + "\",\"groupid\":\"g-1\"}");
            SetupInfo.Current.Platform = AutoXSetup.Models.PublishPlatform.Official;

            Assert.Equal(BackEnd.Keyword, FetchAdvertisement(cache)["keywordId"]);
            Assert.False(string.IsNullOrEmpty(SendNetPowerTools.SemDic["fName"] as string));

            File.Delete(Path.Combine(backEnd.Folder, "pull/record/getSemInfo/" + exeName + ".json"));
            Assert.Equal("g-1", FetchAdvertisement(cache)["groupid"]);
            File.Delete(cache);
        }

        /// <summary>
        /// The method is async void: waits until SemDic is filled and the cache file is written.
        /// </summary>
        private static Dictionary<string, object> FetchAdvertisement(string cache)
        {
            SendNetPowerTools.SemDic = new Dictionary<string, object>();
            AdsHelper.GetAdvertisementByFileNameAsync();
            for (int i = 0; i < 100 && !(SendNetPowerTools.SemDic.ContainsKey("keywordId") && File.Exists(cache)); i++)
            {
                Thread.Sleep(100);
            }
            return SendNetPowerTools.SemDic;
        }
    }
}
