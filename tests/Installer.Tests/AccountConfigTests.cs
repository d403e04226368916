/*
 * Tests account and rollout loading against a local BackEnd server. It checks that the account
 * file fills the config fields and that the delegate is called after parsing. It also checks that
 * the rollout picks a role once and that later calls reuse the saved role. Dispose deletes the
 * saved config files, so no test starts with a stored role.
 */
using AutoXSetup.Accounts;
using AutoXSetup.Common;
using System;
using System.IO;
using Xunit;

namespace Installer.Tests
{
    public class AccountConfigTests : IDisposable
    {
        /// <summary>
        /// Role a has weight 0 and b has weight 1, so b is always chosen. DOMAIN in b-host becomes
        /// the server root when the file is written.
        /// </summary>
        private const string Rollout = "{\"config\":{\"isOpen\":true,\"ab_config\":[{\"a\":\"0\"},{\"b\":\"1\"}]," +
            "\"version\":{\"a\":\"1.0.0\",\"a-name\":\"Setup_1.0.0.exe\",\"a-host\":\"https://a.test\"," +
            "\"b\":\"1.0.1\",\"b-name\":\"Setup_1.0.1.exe\",\"b-host\":\"DOMAIN\"}}}";

        private readonly BackEnd backEnd = new BackEnd();

        public void Dispose()
        {
            BackEnd.ClearSavedConfig();
            backEnd.Dispose();
        }

        [Fact]
        public void CompleteDownConfigFileSavesAndReadsTheAccount()
        {
            backEnd.Write("account.json", BackEnd.Account);
            SetupInfo.Current.url = backEnd.Url("account.json");

            Assert.True(AccountConfig.CompleteDownConfigFile());
            Assert.Equal("k1", SetupInfo.Current.config_dic["secret"]);
            Assert.Equal("s1", SetupInfo.Current.config_sign);
            Assert.Equal("t1", SetupInfo.Current.config_token);
            // The account's domain is stored as written, trailing slash included.
            Assert.Equal(backEnd.Root + "/", SetupInfo.Current.config_domain);

            SetupInfo.Current.url = backEnd.Url("none.json");
            // A file the server does not have gives a 404, and the download reports false.
            Assert.False(AccountConfig.CompleteDownConfigFile());
        }

        [Fact]
        public void DownLoadAccountConfigCallsTheDelegateOnceParsed()
        {
            backEnd.Write("account.json", BackEnd.Account.Replace("t1", "t2"));
            SetupInfo.Current.url = backEnd.Url("account.json");
            string tokenSeen = null;

            new AccountConfig { SureDelegate = () => tokenSeen = SetupInfo.Current.config_token }.DownLoadAccountConfig();

            Assert.Equal("t2", tokenSeen);
        }

        [Fact]
        public void DownLoadAppConfigFetchesOnceThenReusesTheSavedRole()
        {
            BackEnd.ClearSavedConfig();
            backEnd.Write("rollout.json", Rollout);
            SetupInfo.Current.GrayUrl = backEnd.Url("rollout.json");

            AccountConfig.DownLoadAppConfig();

            // The rollout is saved as it was served, so DOMAIN is already replaced in the saved
            // copy.
            Assert.Equal(Rollout.Replace("DOMAIN", backEnd.Root), File.ReadAllText(SetupInfo.Current.GrayRoleLocationPath));
            Assert.Equal("b", File.ReadAllText(AccountConfig.locationRolePath));
            string expectedUrl = backEnd.Root + "/web/package/Setup_1.0.1.exe";
            // b-host is the server, so the main link uses it; the fallback puts the same path on
            // AliyunPackageHost.
            Assert.Equal(expectedUrl, SetupInfo.Current.DownLoadURL);
            Assert.Equal(SetupInfo.AliyunPackageHost + "/web/package/Setup_1.0.1.exe", SetupInfo.Current.DownLoadFallbackURL);
            Assert.Equal("b", SetupInfo.Current.DownloadCdnRole);
            Assert.Equal("1.0.1", SetupInfo.Current.ConfigCurrentVersion);

            File.Delete(Path.Combine(backEnd.Folder, "rollout.json"));
            // With the served file deleted and these fields reset, the second call can only take
            // the link and version from the saved files, and the saved role b replaces the role a
            // set here.
            SetupInfo.Current.Init(s =>
            {
                s.DownLoadURL = "";
                s.ConfigCurrentVersion = "";
                s.ConfigRole = "a";
            });

            AccountConfig.DownLoadAppConfig();

            Assert.Equal(expectedUrl, SetupInfo.Current.DownLoadURL);
            Assert.Equal("1.0.1", SetupInfo.Current.ConfigCurrentVersion);
            Assert.Equal("b", SetupInfo.Current.ConfigRole);
        }
    }
}
