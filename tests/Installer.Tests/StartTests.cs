/*
 * Tests the installer's start-up path against a BackEnd test server, whose files are written under
 * Root and whose posted events can be read back through Posted. Both tests change the shared
 * SetupInfo.Current singleton, so each one resets or restores that state.
 */
using AutoXSetup.Common;
using AutoXSetup.Help;
using AutoXSetup.Until;
using AutoXSetup.ViewModel;
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Installer.Tests
{
    public class StartTests : IDisposable
    {
        private readonly BackEnd backEnd = new BackEnd();

        /// <summary>
        /// xUnit disposes the class after each test, so the saved config and advertisement cache
        /// are cleared before the next test runs.
        /// </summary>
        public void Dispose()
        {
            BackEnd.ClearSavedConfig();
            BackEnd.ClearAdvertisement();
            backEnd.Dispose();
        }

        [Fact]
        public void PrepareReadsBothFilesThenReportsAndFetchesTheAdvertisement()
        {
            BackEnd.ClearSavedConfig();
            // The returned cache path is checked at the end, after the advertisement download.
            string cache = BackEnd.ClearAdvertisement();
            backEnd.Write("account.json", BackEnd.Account);
            backEnd.Write("rollout.json", "{\"config\":{\"isOpen\":true,\"ab_config\":[{\"a\":\"1\"}]," +
                "\"version\":{\"a\":\"2.0.0\",\"a-name\":\"Setup_2.0.0.exe\",\"a-host\":\"DOMAIN\"}}}");
            backEnd.Write("pull/record/getSemInfo/" + BackEnd.ExeName + ".json", "{\"keywordId\":\"" + BackEnd.Keyword + "\"}");
            // config_domain starts empty, so the assertion below only passes if Prepare sets it
            // from the server root.
            SetupInfo.Current.Init(s =>
            {
                s.url = backEnd.Url("account.json");
                s.GrayUrl = backEnd.Url("rollout.json");
                s.ApiUrl = backEnd.Root;
                s.config_domain = "";
            });
            // A fresh dictionary means the keywordId check can only pass through this run's
            // getSemInfo fetch.
            SendNetPowerTools.SemDic = new Dictionary<string, object>();

            new MainViewModel().Prepare().Wait();

            Assert.Equal(backEnd.Root + "/", SetupInfo.Current.config_domain);
            // The expected URL is Root plus "/web/package/" plus the rollout's a-name; the a-host
            // value "DOMAIN" does not appear in it.
            Assert.Equal(backEnd.Root + "/web/package/Setup_2.0.0.exe", SetupInfo.Current.DownLoadURL);
            Assert.Equal("2.0.0", SetupInfo.Current.ConfigCurrentVersion);
            Assert.Contains(backEnd.Posted("event"), e => (string)e["en"] == "install_progress" && (string)e["ep"]["state"] == "安装器启动");
            // WaitFor polls because the keyword and cache may arrive after Prepare's task has
            // completed.
            Assert.True(BackEnd.WaitFor(() => SendNetPowerTools.SemDic.ContainsKey("keywordId") && File.Exists(cache)));
        }

        [Fact]
        public void LoadChangeLanguageTakesTheSharedLanguageFile()
        {
            var setup = SetupInfo.Current;
            string languageFile = Utils.CreateUserRoleFilePath("Language.txt", setup.Role_OutermostFolder);
            string langCode = setup.LangCode, cultureName = setup.UICulture_Name;
            try
            {
                // The trailing line break checks that it is ignored.
                File.WriteAllText(languageFile, "ru\r\n");
                setup.LoadChangeLanguage();
                Assert.Equal(new[] { "ru", "ru-RU" }, new[] { setup.LangCode, setup.UICulture_Name });

                File.WriteAllText(languageFile, "zh");
                setup.LoadChangeLanguage();
                Assert.Equal(new[] { "zh", "zh-CN" }, new[] { setup.LangCode, setup.UICulture_Name });

                // With no file, the last language stays in place instead of reverting.
                File.Delete(languageFile);
                setup.LoadChangeLanguage();
                Assert.Equal(new[] { "zh", "zh-CN" }, new[] { setup.LangCode, setup.UICulture_Name });
            }
            finally
            {
                File.Delete(languageFile);
                setup.LangCode = langCode;
                setup.UICulture_Name = cultureName;
            }
        }
    }
}
