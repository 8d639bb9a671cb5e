using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace SirCli.Tests
{
    [CollectionDefinition("folder", DisableParallelization = true)]
    public class FolderCollection : ICollectionFixture<Site> { }

    /// <summary>
    /// Sir and Server use paths relative to the current folder, so the whole run shares one
    /// scratch folder, one memory server stand-in and one server, started as their Mains start
    /// them; a listener of the tests stands for the chef.
    /// </summary>
    public class Site
    {
        public const int Port = 19050;
        public const string MyIp = "127.0.0.7";
        public static TcpListener Chef = new TcpListener(IPAddress.Loopback, 19052);
        private static int pages = 0;

        public Site()
        {
            string dir = Path.Combine(Path.GetTempPath(), "sircli-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir + "/files/www");
            Directory.SetCurrentDirectory(dir);
            Start(() => MemServer.Program.Main(new string[0]));
            Listening(9051);
            Chef.Start();
            // Saved with Windows line endings, which the settings must not keep.
            File.WriteAllText("set.ini", "port=" + Port + "\r\nchef_ip=127.0.0.1\r\nmyip=" + MyIp + "\r\nchef_port=19052\r\nget_fatal_err=true\r\n");
            // Line 5 is the text of error 5, a failing function call.
            File.WriteAllText("err.ini", "\r\n\r\n\r\n\r\n\r\ncall=Bad call\r\n");
            Start(() => Program.Main(new string[0]));
            Listening(Port);
        }

        public static void Listening(int port)
        {
            Until(() => { new TcpClient("127.0.0.1", port).Close(); return true; });
        }

        public static void Start(ThreadStart run)
        {
            Thread t = new Thread(run);
            t.IsBackground = true;
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
        }

        /// <summary>Waits up to 15 s for cond; an exception counts as false.</summary>
        public static void Until(Func<bool> cond)
        {
            for (int i = 0; i < 300; i++)
            {
                try { if (cond()) return; } catch { }
                Thread.Sleep(50);
            }
            Assert.Fail("timed out");
        }

        public static byte[] Send(int port, string data)
        {
            using (TcpClient c = new TcpClient("127.0.0.1", port))
            {
                NetworkStream ns = c.GetStream();
                byte[] b = Encoding.ASCII.GetBytes(data);
                ns.Write(b, 0, b.Length);
                MemoryStream got = new MemoryStream();
                ns.CopyTo(got);
                return got.ToArray();
            }
        }

        public static string Get(string path)
        {
            return Encoding.UTF8.GetString(Send(Port, "GET " + path + " HTTP/1.0\r\nHost: 127.0.0.1\r\n\r\n"));
        }

        /// <summary>Serves code as a new page and returns what follows the header block.</summary>
        public static string Page(string code, string name = null)
        {
            name = name ?? "t" + (++pages) + ".sir";
            File.WriteAllText("files/www/" + name, code);
            string resp = Get("/" + name);
            // Behind a memory server every piece of output is marked for the cluster.
            return resp.Substring(resp.IndexOf("\r\n\r\n") + 4).Replace("<!--CLSIRPCP-->", "");
        }
    }
}
