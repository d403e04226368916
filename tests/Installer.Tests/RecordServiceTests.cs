using AutoXSetup.Common;
using AutoXSetup.Help;
using AutoXSetup.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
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
            string cache = BackEnd.ClearAdvertisement();
            string record = "pull/record/getSemInfo/" + BackEnd.ExeName + ".json";
            backEnd.Write(record, "{\"keywordId\":\"" + BackEnd.Keyword + "\",\"groupid\":\"g-1\"}");
            SetupInfo.Current.Platform = PublishPlatform.Official;

            Assert.Equal(BackEnd.Keyword, FetchAdvertisement(cache)["keywordId"]);
            Assert.False(string.IsNullOrEmpty(SendNetPowerTools.SemDic["fName"] as string));

            File.Delete(Path.Combine(backEnd.Folder, record));
            Assert.Equal("g-1", FetchAdvertisement(cache)["groupid"]);
            File.Delete(cache);
        }

        private static Dictionary<string, object> FetchAdvertisement(string cache)
        {
            SendNetPowerTools.SemDic = new Dictionary<string, object>();
            AdsHelper.GetAdvertisementByFileNameAsync();
            BackEnd.WaitFor(() => SendNetPowerTools.SemDic.ContainsKey("keywordId") && File.Exists(cache));
            return SendNetPowerTools.SemDic;
        }
    }
}
