/*
 * Runs through WindowSingleInstanceHelp: its Startup event runs the WPF App, and its
 * StartupNextInstance event brings the open windows to the top instead of starting a second app.
 */
using AutoXSetup.Help;
using System;

namespace AutoXSetup
{
    /// <summary>
    /// 程序入口：单实例运行，再次启动时将已打开的窗口置顶
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// WPF needs the entry thread to be in a single-threaded apartment.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            WindowSingleInstanceHelp singleInstance = new WindowSingleInstanceHelp();
            singleInstance.Startup += (sender, e) => new App().Run();
            singleInstance.StartupNextInstance += (sender, e) => TopMostHelp.TopMostWindows();
            singleInstance.Run(args);
        }
    }
}
