/*
 * Posts installer progress analytics. Each Track method turns an installer event into a fixed
 * state label, plus an optional reason shortened by AnalysisData.ClipStringToShort, and sends it
 * as an "install_progress" event through PostClient. Most senders swallow their own exceptions, so
 * a failed report does not throw into the installer flow. RecordInstallOverData does not catch,
 * and its caller TrackDownOverDataNum wraps it instead.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shell;
using Microsoft.Win32;
using AutoXSetup.Models;

namespace AutoXSetup.Help
{
    public class SendNetPowerTools
    {
        //安装过程中的状态值
        //存储value
        public static Dictionary<string, object> SemDic = new Dictionary<string, object>();
        public static string DownExeName = "";//下载项目名称
        public static string AssociRule = "";
        public static string IsDistributeSuc = "";//是否上报一次性

        public static bool IsSend = false;

        public static void TrackApplicationStartFailedLocation(string savePath,String runPath)
        {
            try
            {
                var semDictionary = new Dictionary<string, object>();
                semDictionary.Add("state", "运行主项目失败");
                // The save path is added only when it is non-empty, and it is clipped first.
                if (!string.IsNullOrEmpty(savePath))
                {
                    semDictionary.Add("exeSavePath", AnalysisData.ClipStringToShort(savePath));
                }
               
                PostClient.SendEventToWM(AnalysisData.GetAnalysisData(
                "install_progress"
                , semDictionary));
            }
            catch (Exception ex)
            {
                // If building or sending the first event throws, a second event is tried with a
                // different state and the exception message as the reason. Errors from that
                // attempt are dropped.
                try
                {
                    var semDictionary = new Dictionary<string, object>();
                    semDictionary.Add("state", "运行主项目崩溃");
                    if (!string.IsNullOrEmpty(ex.Message))
                    {
                        semDictionary.Add("failReason", AnalysisData.ClipStringToShort(ex.Message));
                    }
                    PostClient.SendEventToWM(AnalysisData.GetAnalysisData(
                    "install_progress"
                    , semDictionary));
                }
                catch (Exception)
                {
                   
                }
            }
        }

        /// <summary>
        /// 安装器启动
        /// </summary>
       
        public static void TrackInstallerBegin()
        {
            RecordInstallerStep("安装器启动");
        }

        /// <summary>
        /// 点击安装按钮
        /// </summary>
        public static void TrackInstallerInstallClick()
        {
            RecordInstallerStep("点击安装按钮");
        }

        public static void TrackClearFailed(string reason)
        {
            RecordInstallerStep("清除文件失败", reason);
        }

        public static void TrackInstallerDownloadSuccess()
        {
            RecordInstallerStep("下载成功");
        }

        /// <summary>
        /// 埋点完成下载数据
        /// </summary>
        /// <param name="fileSize"></param>
        public static void TrackDownOverDataNum(long fileSize)
        {
            try
            {
                // The size travels inside the text under the "custom" key rather than as a number.
                // For example, 1048576 becomes a string ending in "1048576".
                RecordInstallOverData("下载完成，文件大小 " + fileSize.ToString());

            }
            catch (Exception )
            {
                 
            }
        }
        /// <summary>
        /// 埋点细节下载时候数据
        /// </summary>
        /// <param name="eventName"></param>
        /// <param name="msg"></param>
        public static void TrackInstallerCheck(string eventName,string msg)
        {
            RecordInstallerStep(eventName, msg);
        }

        public static void TrackInstallerDownloadFailed(string reason)
        {
            RecordInstallerStep("下载失败", reason);
        }

        /// <summary>
        /// 记录下载时间
        /// </summary>
        /// <param name="seconds"></param>
        public static void TrackDownloadSeconds(int seconds)
        {
            try
            {
                var semDictionary = new Dictionary<string, object>();
                semDictionary.Add("state", "downTimes");
                // The seconds are sent as an integer under "times" instead of going through
                // RecordInstallerStep's failReason.
                semDictionary.Add("times", seconds);
                PostClient.SendEventToWM(AnalysisData.GetAnalysisData(
                "install_progress"
                , semDictionary));
            }
            catch (Exception )
            {
                
            }
        }

        public static void TrackInstallerInstalledFailed(string reason)
        {
            RecordInstallerStep("安装失败", reason);
        }
        public static void TrackInstallerInstalledSuccess()
        {
            RecordInstallerStep("install_succ");
        }

        public static void TrackWin10LowReport()
        {
            RecordInstallerStep("安装win10一下");
        }

        public static void TrackInstallerStartClick()
        {
            RecordInstallerStep("点击启动按钮");
        }

        /// <summary>
        /// 取消按钮埋点
        /// </summary>
        /// <param name="state"></param>
        public static void TrackInstallerCancelClick(StateEnum state)
        {
            // The enum member's name is sent as the reason text.
            RecordInstallerStep("点击取消按钮", state.ToString()); 
        }

        public static void TrackInstallerStartSuccess()
        {
            RecordInstallerStep("成功启动软件");
        }

        public static void TrackInstallerStartFailed(string reason)
        {
            RecordInstallerStep("启动软件失败", reason);
        }

        public static void TrackInstallerAbnormal(string exp)
        {
            RecordInstallerStep("安装器全局异常", exp);
        }


        public void RecordException(string message, Exception exception)
        {
            return;
        }

      

        public static void TrackKidDownComplete(bool isKid,string kids="")
        {
            // The kid text is sent only when isKid is true; otherwise a fixed "not obtained" text
            // is sent in its place.
            RecordInstallerStep("kid获取", isKid ? kids : "未获取到kid");
        }

        /// <summary>
        /// 埋点kid下载失败
        /// </summary>
        /// <param name="reasons"></param>
        public static void TrackKidDownFail(string reasons)
        {
            RecordInstallerStep("kid获取失败", reasons);
        }

        private static void RecordInstallerStep(string state, string failReason = "")
        {
            try
            {
                var semDictionary = new Dictionary<string, object>();
                semDictionary.Add("state", state);
                // The reason key is added only when non-empty, so an event without a reason
                // carries just the state.
                if (!string.IsNullOrEmpty(failReason))
                {
                    semDictionary.Add("failReason", AnalysisData.ClipStringToShort(failReason));
                }
                PostClient.SendEventToWM(AnalysisData.GetAnalysisData(
                "install_progress"
                , semDictionary));
            }
            catch (Exception)
            {
                
            }
        }

        private static void RecordInstallOverData(string state)
        {
            // This method has no try/catch, so exceptions from building or posting reach the
            // caller.
            var semDictionary = new Dictionary<string, object>();
            semDictionary.Add("custom", state);
            PostClient.SendEventToWM(AnalysisData.GetAnalysisData(
            "install_progress"
            , semDictionary));
        }
    }
}
