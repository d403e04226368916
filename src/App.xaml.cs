using System.Windows;

namespace AutoXSetup
{
    /// <summary>
    /// App.xaml 的互動邏輯
    /// </summary>
    public partial class App : Application
    {
        // 建構函式（唯一）
        public App()
        {
            // 初始化 App.xaml
            InitializeComponent();

            // 啟動時首先讀取語系設定檔
            Common.SetupInfo.Current.LoadChangeLanguage();

            // 將當前語系資訊傳遞至 SettingService
            Help.SettingService.Instance.LangCode = Common.SetupInfo.Current.LangCode;
            // Both values are copied once at construction, so SettingService keeps this language
            // unless it is set again; calling LoadChangeLanguage later does not update it.
            Help.SettingService.Instance.Language = Common.SetupInfo.Current.UICulture_Name;
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // Base startup runs only after the language is set in the constructor.
            base.OnStartup(e);
        }
    }
}
