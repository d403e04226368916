/*
 * Tests event posting and machine info against a local BackEnd, reading back what the server
 * logged for each POST to /event. It covers the installer start event, the download diagnostics
 * for the mirror host, and LocalInfoReader values compared with what .NET reports.
 */
using AutoXSetup.Common;
using AutoXSetup.Help;
using AutoXSetup.Until;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using Xunit;

namespace Installer.Tests
{
    public class EventTests : IDisposable
    {
        private readonly BackEnd backEnd = new BackEnd();

        public EventTests()
        {
            // Each test gets a fresh server port, so the shared domain, token and sign are set
            // again for every test.
            SetupInfo.Current.Init(s =>
            {
                s.config_domain = backEnd.Root + "/";
                s.config_token = "t1";
                s.config_sign = "s1";
            });
        }

        public void Dispose()
        {
            backEnd.Dispose();
        }

        [Fact]
        public void TrackInstallerBeginPostsOneProgressEvent()
        {
            SendNetPowerTools.SemDic = new Dictionary<string, object> { { "keywordId", BackEnd.Keyword }, { "fName", "Setup_ad.exe" } };

            SendNetPowerTools.TrackInstallerBegin();

            // Single fails unless exactly one event was logged for this call.
            JObject posted = backEnd.Posted("event").Single();
            Assert.Equal("install_progress", (string)posted["en"]);
            Assert.Equal("安装器启动", (string)posted["ep"]["state"]);
            Assert.Equal(BackEnd.Keyword, (string)posted["u"]["kid"]);
            Assert.Equal("Setup_ad.exe", (string)posted["u"]["fName"]);
            // The device id under d.d is the MAC address LocalInfoReader chooses.
            Assert.Equal(LocalInfoReader.Instance.MACAddress, (string)posted["d"]["d"]);

            // Attribution with no keyword key is merged again on each event; the role set after
            // the first event still reaches the next one.
            typeof(AnalysisData).GetField("StandardData", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            SendNetPowerTools.SemDic = new Dictionary<string, object> { { "groupid", "g-3" } };
            // The role is saved here and restored at the end, because SetupInfo.Current is shared
            // with the other tests.
            string role = SetupInfo.Current.DownloadCdnRole;
            SetupInfo.Current.DownloadCdnRole = "";
            SendNetPowerTools.TrackInstallerBegin();
            SetupInfo.Current.DownloadCdnRole = "b";
            SendNetPowerTools.TrackInstallerBegin();
            SetupInfo.Current.DownloadCdnRole = role;

            // Last() is the second event of this part, the one sent with role b.
            JToken user = backEnd.Posted("event").Last()["u"];
            Assert.Equal("g-3", (string)user["groupid"]);
            Assert.Equal("b", (string)user["host_ab"]);
        }

        [Fact]
        public void CalrefenDiagnosticsReportOnlyTheMirrorHost()
        {
            string saved = Utils.CreateUserRoleFilePath("calrefen_download_event.txt", SetupInfo.Current.Role_OutermostFolder);
            File.Delete(saved);
            var diagnostics = new CalrefenDownloadDiagnostics();

            diagnostics.Begin("https://download.cdn-mirror.example/web/package/Setup.exe");
            diagnostics.RecordFailure("no_progress_timeout", null, "timer");
            diagnostics.SendCalrefenFailBeforeFallback(null);
            // A Begin for a package on another host adds no saved line and no post, which the
            // counts of 2 below check.
            new CalrefenDownloadDiagnostics().Begin(backEnd.Url("web/package/Setup.exe"));

            // The saved file was deleted at the start, so its two lines come only from the
            // mirror-host begin and failure.
            string[] lines = File.ReadAllLines(saved);
            Assert.Equal(2, lines.Length);
            Assert.Contains("statue=begin", lines[0]);
            JObject[] posted = backEnd.Posted("event");
            Assert.Equal(2, posted.Length);
            Assert.Equal("calrefen_download", (string)posted[0]["en"]);
            Assert.Equal("begin", (string)posted[0]["ep"]["statue"]);
            Assert.Equal("no_progress_timeout", (string)JObject.Parse((string)posted[1]["ep"]["fionMsg"])["error_type"]);

            // A cancel recorded as coming from the user is reported as client_cancel, even with a
            // 404 error attached.
            diagnostics.RecordFailure("cancel", new WebException("(404) Not Found"), "user");
            Assert.Equal("client_cancel", (string)JObject.Parse(diagnostics.BuildJson())["error_type"]);
            File.Delete(saved);
        }

        [Fact]
        public void LocalInfoReaderReadsThisMachine()
        {
            string[] virtualPrefixes = "000569,000C29,005056,001c14,001C42,0003FF,000F4B,00163E,080027".Split(',');
            // The expected MAC comes from the first up interface with a non-empty address whose
            // first three bytes are not in the list above, formatted like AA:BB:CC:DD:EE:FF. If
            // there is none, it is "".
            string expected = NetworkInterface.GetAllNetworkInterfaces()
                .Where(ni => ni.OperationalStatus == OperationalStatus.Up)
                .Select(ni => BitConverter.ToString(ni.GetPhysicalAddress().GetAddressBytes()).Replace("-", ":"))
                .FirstOrDefault(mac => mac.Length > 0 && !virtualPrefixes.Contains(mac.Replace(":", "").Substring(0, 6), StringComparer.OrdinalIgnoreCase)) ?? "";

            Assert.Equal(expected, LocalInfoReader.Instance.MACAddress);
            // BaseUtcOffset ignores daylight saving, and for UTC+8 its text is "08:00:00".
            Assert.Equal(TimeZoneInfo.Local.BaseUtcOffset.ToString(), LocalInfoReader.Instance.TimeZone);
            Assert.Equal(CultureInfo.CurrentUICulture.Name, LocalInfoReader.Instance.Country);
        }
    }
}
