/*
 * Holds one process-wide set of installer settings and runtime state, reached through
 * SetupInfo.Current, which lazily builds a single instance. The private constructor fills in the
 * app identity, remote JSON addresses and folder names. SetData then derives the gray-release and
 * account file paths from those names, so the derivation sees only the constructor's values. Other
 * code reads and writes the public members directly; for example, AccountConfig stores config_dic
 * and ConfigRole here. Only AppName, AppIconPath, InstallerDir and ConfigCurrentVersion raise
 * PropertyChanged for bindings; every other member changes without notification.
 */
using AutoXSetup.Models;
using AutoXSetup.Until;
using AutoXSetup.ViewModel;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;

namespace AutoXSetup.Common
{
    public class SetupInfo : INotifyPropertyChanged
    {
        #region 普通属性
        /// <summary>
        /// Initializers run before the constructor body, which assigns PackageName and
        /// MainProjectName again with the same values.
        /// </summary>
        public string PackageName { set; get; } = "win.wonderful.autoclicker";
        public string SetupIdentity { get; set; } = "Hai";
        public string MainProjectName { get; set; } = "AutoClicker.exe";
        public string AppRegPath { get; set; } = "HKEY_CURRENT_USER\\Software\\Wonderful\\WonderfulAutoClicker";

        private string _appName;
        /// <summary>
        /// Raises PropertyChanged on every set, even when the value is unchanged.
        /// </summary>
        public string AppName
        {
            set
            {
                _appName = value;
                OnPropertyChanged("AppName");
            }
            get
            {
                return _appName;
            }
        }
        /// <summary>
        /// Read by the constructor's ternaries for InstallerDir and AppName right after being set
        /// there.
        /// </summary>
        public PublishPlatform Platform { set; get; }


        private string appIconPath;
        public string AppIconPath
        {
            set
            {
                appIconPath = value;
                OnPropertyChanged("AppIconPath");
            }
            get
            {
                return appIconPath;
            }
        }


        /// <summary>
        /// Static copy of AppName taken once in SetData; later AppName changes do not update it.
        /// </summary>
        public static string StaticAppName
        {
            get; set;
        }

        //账号配置文件名
        private string accountFileName;
        /// <summary>
        /// SetData combines it with AccountFolder into AccountLocationPath. Changing it afterwards
        /// does not refresh that path.
        /// </summary>
        public string AccountFileName { set => accountFileName = value; get => accountFileName; }

        //账号文件名 文件夹
        private string accountFolder;
        public string AccountFolder { set => accountFolder = value; get => accountFolder; }

        //账号文件完整名
        public string AccountLocationPath { set; get; }

        //启动目录

        private string installerDir;
        public string InstallerDir
        {
            set
            {
                installerDir = value;
                OnPropertyChanged("InstallerDir");
            }
            get
            {
                return installerDir;
            }
        }

        //灰度配置网址
        public string GrayUrl { set; get; }

        //灰度文件名 文件夹
        public string Role_OutermostFolder { set; get; }

        //灰度文件名 隐含文件名
        public string Role_InnerFileName { set; get; }

        //灰度版本号
        public string GrayRoleFileName { set; get; }


        /// <summary>
        /// SetData sets it to Role_InnerFileName + ".json" inside Role_OutermostFolder, for example
        /// "AutoClicker-Official.json". AccountConfig caches the gray JSON at this path.
        /// </summary>
        public string GrayRoleLocationPath { set; get; }

        /// <summary>
        /// Captured from the UI culture when the instance is built. LoadChangeLanguage may
        /// overwrite it with a culture name from the language table.
        /// </summary>
        private string culture_Name = CultureInfo.CurrentUICulture.Name;
        public string UICulture_Name { set => culture_Name = value; get => culture_Name; }

        /// <summary>
        /// Two-letter ISO code of the UI culture, for example "de" for de-DE. LoadChangeLanguage
        /// replaces it only when Language.txt names a listed code.
        /// </summary>
        private string langCode = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        public string LangCode { set => langCode = value; get => langCode; }


        private string configCurrentVersion;
        public string ConfigCurrentVersion
        {
            set
            {
                configCurrentVersion = value;
                OnPropertyChanged("ConfigCurrentVersion");
            }
            get
            {
                return configCurrentVersion;
            }
        }




        /// <summary>
        /// Starts as "a"; AccountConfig.DownLoadAppConfig replaces it with the saved role text once
        /// a local role file exists.
        /// </summary>
        public string ConfigRole = "a";//账号

        public string DownloadCdnRole { set; get; } = "";
        public string DownloadCdnHost { set; get; } = "";
        public string DownLoadFallbackURL { set; get; } = "";
        public string BunnyHostResult { set; get; } = "";
        public string DownLoadURL { get; set; }
        public bool IsBunnyDownloadRole { set; get; } // 直接读取账号的灰度开关值
        public bool HasFallbackToAliyun { set; get; } // bunny 下载失败 执行alyun开关
        public bool BunnyFirstDownloadReported { get; set; }// 是否已经上报过一次数据到bunny

        public static string AliyunPackageHost = "https://wallpaper.publisher.example";
        public string Package_Start_Link = "https://wallpaper.publisher.example/web/package/";
        public string config_sign = "";
        //账号文件 加密
        public string config_secret = "";
        //账号文件 令牌
        public string config_token = "";

        public string config_domain = "";

        public string url { get; set; }

        //下载记录服务地址
        public string ApiUrl { set; get; } = "https://api.example/";

        /// <summary>
        /// Null until an account file has been parsed; AccountConfig assigns the whole deserialized
        /// account JSON here.
        /// </summary>
        public Dictionary<string, object> config_dic;

        public string BD_Url = "";

        public bool IsSend = false;

        public Dictionary<string, object> SemDic = new Dictionary<string, object>();
        public string DownExeName = "";
        public string AssociRule = "";
        public string IsDistributeSuc = "";
        #endregion

        #region  构造
        /// <summary>
        /// Order matters here. Role_InnerFileName must be set before AccountFileName, which is
        /// built from it, and both before SetData turns the names into full paths; for example,
        /// AccountFileName becomes "AutoClicker-Official-Account.json".
        /// </summary>
        private SetupInfo()
        {
            Platform = PublishPlatform.Official;
            // Platform was just set to Official, so this yields "AutoClickerOfficial" and the next
            // line yields "AutoX".
            InstallerDir = Platform == PublishPlatform.Official ? "AutoClickerOfficial" : "AutoClickerSEM";
            AppName = Platform == PublishPlatform.Official ? "AutoX" : "АвтоКликер";
            PackageName = "win.wonderful.autoclicker";
            AppIconPath = @"/AutoXSetup;component/Images/logo.png";
            GrayUrl = "https://wallpaper.publisher.example/web/SemConfig/AutoX/AutoX-Official.json";
            url = "https://wallpaper.publisher.example/web/SemConfig/AutoX/AutoX-Official-Account.json";
            Role_OutermostFolder = "WonderfulAutoClickerConfig";
            Role_InnerFileName = "AutoClicker-Official";
            MainProjectName = "AutoClicker.exe";
            AccountFolder = "WonderfulAutoClickerInstaller";
            AccountFileName = Role_InnerFileName + "-Account.json";
            SetData();

        }
        #endregion
        #region 静态属性
        /// <summary>
        /// The true flag makes Lazy thread-safe, so the factory runs at most once even if several
        /// threads read Current first at the same moment. That first read runs the constructor and
        /// therefore SetData.
        /// </summary>
        private static readonly Lazy<SetupInfo> _instance = new Lazy<SetupInfo>(() => new SetupInfo(), true);
        public static SetupInfo Current
        {
            get
            {
                return _instance.Value;
            }
        }
        #endregion
        #region 方法

        /// <summary>
        /// Applies caller-supplied edits to the singleton and reports whether they threw; a null
        /// action counts as success. SetData is not rerun, so the path fields keep their
        /// constructor-derived values even if names change here.
        /// </summary>
        public bool Init(Action<SetupInfo> initAction)
        {
            try
            {
                if (initAction is not null)
                {
                    initAction(this);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Every path comes from Utils.CreateUserRoleFilePath, called with a file name and a folder
        /// name.
        /// </summary>
        private void SetData()
        {
            // A one-time snapshot; see StaticAppName.
            StaticAppName = AppName;

            //灰度文件名
            GrayRoleFileName = Role_InnerFileName + ".txt";

            //泷经灰度完整路径
            GrayRoleLocationPath = Utils.CreateUserRoleFilePath(Role_InnerFileName + ".json", Role_OutermostFolder);

            //账号文件完整路径
            AccountLocationPath = Utils.CreateUserRoleFilePath(AccountFileName, AccountFolder);

        }

        /// <summary>
        /// 读取与主程序共用的语言设置文件 Language.txt(两字母语言代码)；没有文件或代码不在列表中时保持当前文化
        /// </summary>
        public void LoadChangeLanguage()
        {
            try
            {
                // Language.txt is looked up in the same Role_OutermostFolder that holds the
                // gray-release files.
                string languagePath = Utils.CreateUserRoleFilePath("Language.txt", Role_OutermostFolder);
                if (File.Exists(languagePath))
                {
                    // Trim removes whitespace and line breaks, so "ja\r\n" matches the code "ja".
                    // The == comparison is case-sensitive, so "JA" finds no entry and leaves the
                    // culture as it is.
                    string code = File.ReadAllText(languagePath).Trim();
                    // "zh" appears twice in the table and FirstOrDefault takes the first, so "zh"
                    // always becomes zh-CN and this lookup never picks zh-Hant.
                    ArchiveLanguage language = GetLanguageChangeLocationData().FirstOrDefault(item => item.Code == code);
                    if (language != null)
                    {
                        // Code and culture change together; for example, "pt" sets LangCode to
                        // "pt" and UICulture_Name to "pt-PT".
                        LangCode = language.Code;
                        UICulture_Name = language.Language;
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Builds a new list on each call, pairing a two-letter code with the culture name to
        /// apply. It has 18 entries, with "zh" listed twice.
        /// </summary>
        public List<ArchiveLanguage> GetLanguageChangeLocationData()
        {

            return new List<ArchiveLanguage>
            {
                new ArchiveLanguage
                {
                    Code="ar",
                    Language="ar-SA"
                },
                new ArchiveLanguage
                {
                    Code="bn",
                    Language="bn-BD"
                },
                new ArchiveLanguage
                {
                    Code="de",
                    Language="de-DE"
                },
                new ArchiveLanguage
                {
                    Code="en",
                    Language="en-US"
                },
                     new ArchiveLanguage
                {
                    Code="es",
                    Language="es-ES"
                },new ArchiveLanguage
                {
                    Code="fr",
                    Language="fr-FR"
                },new ArchiveLanguage
                {
                    Code="hi",
                    Language="hi-IN"
                },new ArchiveLanguage
                {
                    Code="id",
                    Language="id-ID"
                },new ArchiveLanguage
                {
                    Code="it",
                    Language="it-IT"
                },new ArchiveLanguage
                {
                    Code="ja",
                    Language="ja-JP"
                },new ArchiveLanguage
                {
                    Code="ko",
                    Language="ko-KR"
                },new ArchiveLanguage
                {
                    Code="pt",
                    Language="pt-PT"
                },new ArchiveLanguage
                {
                    Code="ru",
                    Language="ru-RU"
                },new ArchiveLanguage
                {
                    Code="th",
                    Language="th-TH"
                },new ArchiveLanguage
                {
                    Code="tr",
                    Language="tr-TR"
                },new ArchiveLanguage
                {
                    Code="vi",
                    Language="vi-VN"
                },new ArchiveLanguage
                {
                    Code="zh",
                    Language="zh-CN"
                },new ArchiveLanguage
                {
                    Code="zh",
                    Language="zh-Hant"
                }
            };
        }
        #endregion
        #region
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// propertyName defaults to the calling member's name through CallerMemberName, but the
        /// setters here pass it explicitly.
        /// </summary>
        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] String propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion



    }
}
