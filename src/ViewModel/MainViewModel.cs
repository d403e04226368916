/*
 * Exposes the shared SetupInfo and SettingService instances for binding, and runs the startup
 * sequence off the UI thread.
 */
using AutoXSetup.Accounts;
using AutoXSetup.Common;
using AutoXSetup.Help;
using System.Threading.Tasks;

namespace AutoXSetup.ViewModel
{
    /// <summary>
    /// 主窗口的数据
    /// </summary>
    public class MainViewModel
    {
        public SetupInfo Setup { get; } = SetupInfo.Current;

        public SettingService Setting { get; } = SettingService.Instance;

        /// <summary>
        /// 在后台线程下载账号文件(解析后再取灰度配置)，账号信息就绪后上报安装器启动，并开始获取广告信息
        /// </summary>
        public Task Prepare()
        {
            return Task.Run(() =>
            {
                // DownLoadAccountConfig calls SureDelegate after parsing, so the rollout fetch and
                // the start event below both see the account's domain, token and sign.
                new AccountConfig { SureDelegate = () => AccountConfig.DownLoadAppConfig() }.DownLoadAccountConfig();
                SendNetPowerTools.TrackInstallerBegin();
                AdsHelper.GetAdvertisementByFileNameAsync();
            });
        }
    }
}
