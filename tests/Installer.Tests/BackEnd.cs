using AutoXSetup.Accounts;
using AutoXSetup.Common;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Installer.Tests
{
    /// <summary>
    /// stubs/Server on a free 127.0.0.1 port, serving a fresh temporary folder.
    /// </summary>
    public sealed class BackEnd : IDisposable
    {
        public const string Account = "{\"sign\":\"s1\",\"secret\":\"k1\",\"token\":\"t1\",\"domain\":\"DOMAIN/\"}";
        public const string Keyword = "kw-1";

        private readonly Stubs.Server server;

        public BackEnd()
        {
            Folder = Path.Combine(Path.GetTempPath(), "backend-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Root = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            server = new Stubs.Server(new Uri(Root).Port, Folder);
            server.Start();
        }

        public string Folder { get; }

        public string Root { get; }

        public string Url(string path)
        {
            return Root + "/" + path;
        }

        public void Write(string path, string content)
        {
            string file = Path.Combine(Folder, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, content.Replace("DOMAIN", Root));
        }

        public JObject[] Posted(string path)
        {
            string file = Path.Combine(Folder, path + ".log");
            return File.Exists(file) ? File.ReadAllLines(file).Select(JObject.Parse).ToArray() : new JObject[0];
        }

        /// <summary>
        /// The name AdsHelper looks up: this process's file name.
        /// </summary>
        public static string ExeName
        {
            get { return Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName); }
        }

        /// <summary>
        /// Deletes the rollout, role and account files the installer saves.
        /// </summary>
        public static void ClearSavedConfig()
        {
            File.Delete(SetupInfo.Current.GrayRoleLocationPath);
            File.Delete(AccountConfig.locationRolePath);
            File.Delete(SetupInfo.Current.AccountLocationPath);
        }

        /// <summary>
        /// Deletes AdsHelper's saved advertisement and returns the path it saves it to.
        /// </summary>
        public static string ClearAdvertisement()
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), SetupInfo.Current.AccountFolder);
            string cache = Path.Combine(folder, ExeName + ".json");
            File.Delete(cache);
            File.Delete(Path.Combine(folder, "AutoClicker_Advertisement.txt"));
            return cache;
        }

        /// <summary>
        /// For work started by async void methods: waits up to 10 s for the condition.
        /// </summary>
        public static bool WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            return condition();
        }

        public void Dispose()
        {
            server.Stop();
            Directory.Delete(Folder, true);
        }
    }
}
