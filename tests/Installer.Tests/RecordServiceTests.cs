/*
 * Tests the record service calls made through ApiHelper against a local BackEnd, whose root
 * becomes ApiUrl for each test. It covers reading a download record by name, the retry limit with
 * its waits, and a timed-out request. It also covers the advertisement lookup, which caches in
 * AppData, uses that cache once the server no longer has the record, and reports a bad cache.
 */
using AutoXSetup.Common;
using AutoXSetup.Help;
using AutoXSetup.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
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
            // The test server maps the getParam value to a file named after the path plus the name
            // and .json.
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

            // none.exe has no record, so both attempts get a 404; the test expects at least 3.9 s
            // spent across the two attempts, and (2) in the message.
            var error = await Assert.ThrowsAsync<HttpRequestException>(() =>
                new ApiHelper(SetupInfo.Current.ApiUrl).RetryHttpGetAsync("pull/record/getDownloadUrl", new RequestParameters<string>("none.exe"), 2));

            Assert.Contains("(2)", error.Message);
            Assert.True(watch.Elapsed >= TimeSpan.FromSeconds(3.9));

            // A request that outlives the client's timeout is retried like any other failure.
            var silent = new TcpListener(IPAddress.Loopback, 0);
            // This listener accepts connections but never answers, so only the 300 ms timeout, set
            // through the private _httpClient field, ends each request.
            silent.Start();
            var apiHelper = new ApiHelper("http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port);
            ((HttpClient)typeof(ApiHelper).GetField("_httpClient", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(apiHelper)).Timeout = TimeSpan.FromMilliseconds(300);
            // The timeout comes out as the same HttpRequestException as a failed status, with (1)
            // for one attempt.
            error = await Assert.ThrowsAsync<HttpRequestException>(() =>
                apiHelper.RetryHttpGetAsync("pull/record/getDownloadUrl", new RequestParameters<string>("none.exe"), 1));
            silent.Stop();
            Assert.Contains("(1)", error.Message);
        }

        [Fact]
        public void AdvertisementIsFetchedOnceThenServedFromItsFile()
        {
            string cache = BackEnd.ClearAdvertisement();
            string record = "pull/record/getSemInfo/" + BackEnd.ExeName + ".json";
            backEnd.Write(record, "{\"keywordId\":\"" + BackEnd.Keyword + "\",\"groupid\":\"g-1\"}");
            // The first fetch reads the server, saves the cache file and sets fName in SemDic.
            SetupInfo.Current.Platform = PublishPlatform.Official;

            Assert.Equal(BackEnd.Keyword, FetchAdvertisement(cache)["keywordId"]);
            Assert.False(string.IsNullOrEmpty(SendNetPowerTools.SemDic["fName"] as string));

            // With the record gone from the server, the second fetch can only get groupid from the
            // cached file.
            File.Delete(Path.Combine(backEnd.Folder, record));
            Assert.Equal("g-1", FetchAdvertisement(cache)["groupid"]);
            File.Delete(cache);

            // Elsewhere a cache that cannot be read is reported, not raised from the async void method.
            string corrupt = Path.Combine(Path.GetDirectoryName(cache), "Setup_corrupt.exe.json");
            // The name file points the lookup at Setup_corrupt.exe, whose cache holds truncated
            // JSON. Under CNET, with config_domain set, the failure is posted as an
            // AdvertisementSaveFail event.
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(cache), "AutoClicker_Advertisement.txt"), "Setup_corrupt.exe");
            File.WriteAllText(corrupt, "{\"keywordId\":");
            SetupInfo.Current.Init(s =>
            {
                s.Platform = PublishPlatform.CNET;
                s.config_domain = backEnd.Root;
            });
            var context = new RecordingContext();
            SynchronizationContext previous = SynchronizationContext.Current;
            // Exceptions thrown by an async void method are posted to the current context, so this
            // context catches them instead of letting them crash the process.
            SynchronizationContext.SetSynchronizationContext(context);
            try
            {
                AdsHelper.GetAdvertisementByFileNameAsync();
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
                SetupInfo.Current.Platform = PublishPlatform.Official;
                File.Delete(corrupt);
                BackEnd.ClearAdvertisement();
            }
            // Null means nothing escaped the async void method.
            Assert.Null(context.Raised);
            Assert.Contains(backEnd.Posted("event"), e => (string)e["ep"]["state"] == "AdvertisementSaveFail");
        }

        /// <summary>
        /// Keeps what an async void method raises on its context.
        /// </summary>
        private sealed class RecordingContext : SynchronizationContext
        {
            public Exception Raised { get; private set; }

            /// <summary>
            /// Runs each callback at once on the posting thread instead of queuing it, and keeps
            /// the last exception thrown.
            /// </summary>
            public override void Post(SendOrPostCallback callback, object state)
            {
                try
                {
                    callback(state);
                }
                catch (Exception e)
                {
                    Raised = e;
                }
            }
        }

        /// <summary>
        /// Starts the async void lookup and polls for up to 10 s until SemDic has keywordId and the
        /// cache file exists. SemDic is replaced first, so a keywordId left from earlier cannot end
        /// the wait.
        /// </summary>
        private static Dictionary<string, object> FetchAdvertisement(string cache)
        {
            SendNetPowerTools.SemDic = new Dictionary<string, object>();
            AdsHelper.GetAdvertisementByFileNameAsync();
            BackEnd.WaitFor(() => SendNetPowerTools.SemDic.ContainsKey("keywordId") && File.Exists(cache));
            return SendNetPowerTools.SemDic;
        }
    }
}
