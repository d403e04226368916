/*
 * Unit tests for InstallVersion: the weighted role choice, building a package URL from a host and
 * a name, and saving a rollout, which stores the role and sets the main and fallback links.
 */
using AutoXSetup.Accounts;
using AutoXSetup.Common;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using Xunit;

namespace Installer.Tests
{
    public class InstallVersionTests
    {
        [Fact]
        public void RoleTrafficPicksTheOnlyWeightedRoleAndFallsBackToA()
        {
            var onlyB = new List<Dictionary<string, string>>
            {
                new Dictionary<string, string> { { "a", "0" } },
                new Dictionary<string, string> { { "b", "1" } },
            };
            // With weights 0 and 1, twenty draws that all give b show that a weight of 0 is never
            // chosen.
            for (int i = 0; i < 20; i++)
            {
                Assert.Equal("b", InstallVersion.ConfigRoleTraffic(onlyB, true));
            }
            // An empty list, or weights that sum to 0, fall back to role a.
            Assert.Equal("a", InstallVersion.ConfigRoleTraffic(new List<Dictionary<string, string>>(), true));
            var zeroTotal = new List<Dictionary<string, string>> { new Dictionary<string, string> { { "b", "0" } } };
            Assert.Equal("a", InstallVersion.ConfigRoleTraffic(zeroTotal, true));
        }

        [Fact]
        public void BuildPackageUrlNormalisesTheHost()
        {
            // A bare host gets https and /web/package/, while a host already ending in /web only
            // gets /package/ and the name's leading slash is dropped. A full URL given as the name
            // is used unchanged, and an empty host uses Package_Start_Link.
            Assert.Equal("https://cdn.test/web/package/Setup.exe", InstallVersion.BuildPackageUrl("cdn.test", "Setup.exe"));
            Assert.Equal("http://cdn.test/files/web/package/Setup.exe", InstallVersion.BuildPackageUrl("http://cdn.test/files/web", "/Setup.exe"));
            Assert.Equal("http://other.test/x/Setup.exe", InstallVersion.BuildPackageUrl("cdn.test", "http://other.test/x/Setup.exe"));
            Assert.Equal(SetupInfo.Current.Package_Start_Link + "Setup.exe", InstallVersion.BuildPackageUrl("", "Setup.exe"));
        }

        [Fact]
        public void SaveConfigFileStoresTheRoleAndBuildsBothLinks()
        {
            File.Delete(AccountConfig.locationRolePath);
            // b-name is a full URL here, so DownLoadURL is exactly that URL, and the fallback
            // keeps its /web/package/v2/ path on AliyunPackageHost.
            var rollout = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(
                "{\"config\":{\"isOpen\":true,\"ab_config\":[{\"a\":\"0\"},{\"b\":\"1\"}]," +
                "\"version\":{\"a\":\"1.0.0\",\"a-name\":\"Setup_1.0.0.exe\",\"b\":\"1.0.1\"," +
                "\"b-name\":\"https://download.calrator.example/web/package/v2/Setup_1.0.1.exe\"}}}");

            InstallVersion.SaveConfigFile(rollout);

            Assert.Equal("b", File.ReadAllText(AccountConfig.locationRolePath));
            Assert.Equal("1.0.1", SetupInfo.Current.ConfigCurrentVersion);
            Assert.Equal("https://download.calrator.example/web/package/v2/Setup_1.0.1.exe", SetupInfo.Current.DownLoadURL);
            Assert.Equal(SetupInfo.AliyunPackageHost + "/web/package/v2/Setup_1.0.1.exe", SetupInfo.Current.DownLoadFallbackURL);
            Assert.True(SetupInfo.Current.IsBunnyDownloadRole);
            File.Delete(AccountConfig.locationRolePath);
        }
    }
}
