// Stand-in for the installer's back end: the account and rollout file host, the record service and
// the event collector. It serves only the files written into its folder and logs what is posted.
// Protocol: ../../../shared/NOTES.md, "stubs/Server".
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace Stubs
{
    public class Server
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string folder;
        private Thread loop;

        public Server(int port, string folder)
        {
            this.folder = folder;
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public static void Main(string[] args)
        {
            var server = new Server(int.Parse(args[0]), args[1]);
            server.Start();
            Console.WriteLine("listening on 127.0.0.1:" + args[0] + ", serving " + Path.GetFullPath(args[1]));
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            loop = new Thread(Listen) { IsBackground = true };
            loop.Start();
        }

        public void Stop()
        {
            listener.Close();
            loop.Join();
        }

        private void Listen()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    Answer(context);
                }
                catch (Exception)
                {
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            string path = Path.Combine(folder, Uri.UnescapeDataString(request.Url.AbsolutePath).TrimStart('/'));
            if (request.HttpMethod == "POST")
            {
                string body;
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd().Replace("\r", "").Replace("\n", "");
                }
                File.AppendAllText(path + ".log", body + "\n", new UTF8Encoding(false));
                return;
            }
            string name = request.QueryString["getParam"];
            if (name != null)
            {
                path = Path.Combine(path, name + ".json");
            }
            if (!File.Exists(path))
            {
                context.Response.StatusCode = 404;
                return;
            }
            byte[] content = File.ReadAllBytes(path);
            context.Response.ContentLength64 = content.Length;
            context.Response.OutputStream.Write(content, 0, content.Length);
        }
    }
}
