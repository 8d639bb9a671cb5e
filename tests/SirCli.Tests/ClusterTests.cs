/*
 * Checks what the shared server on Site.Port answers: static bytes, session files and redirects,
 * the short non-HTTP commands on that same port, and the announcement sent to the chef listener.
 * It also checks a second server with is_unic that converses over one open connection.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace SirCli.Tests
{
    /// <summary>The server behind the memory server stand-in, and what its port answers besides HTTP.</summary>
    [Collection("folder")]
    public class ClusterTests
    {
        [Fact]
        public void PngIsServedByteForByte()
        {
            // Eight leading bytes, then every value from 0 to 255, so any altered byte shows.
            byte[] png = new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10 }.Concat(Enumerable.Range(0, 256).Select(i => (byte)i)).ToArray();
            File.WriteAllBytes("files/www/i.png", png);
            byte[] resp = Site.Send(Site.Port, "GET /i.png HTTP/1.0\r\nHost: 127.0.0.1\r\n\r\n");
            // ASCII decoding gives one char per byte, so the index of the blank line is also the
            // byte offset of the body.
            Assert.Equal(png, resp.Skip(Encoding.ASCII.GetString(resp).IndexOf("\r\n\r\n") + 4).ToArray());
        }

        [Fact]
        public void SessionValueLastsAcrossRequests()
        {
            Site.Page("<?sir num_ses(7); set_ses(u,bob); ?>");
            Assert.Equal("bob", Site.Page("<?sir num_ses(7); echo get_ses(u); ?>"));
            // The value is kept as a file named after the variable, under the session's folder.
            Assert.Equal("bob", File.ReadAllText("files/temp/ses/7/u.var"));
        }

        [Fact]
        public void RedirectEndsItsHeaderAndSendsNothingMore()
        {
            string resp = Site.Get("/sub");
            Assert.StartsWith("HTTP/1.0 302 Found \r\nlocation:sub/\r\n\r\n", resp);
            // Past the leading "HTTP", no second status line may follow.
            Assert.DoesNotContain("HTTP", resp.Substring(4));
            // A missing file is no folder: it gets the 404 page.
            Assert.EndsWith("\r\n\r\n<h1>Errore 404</h1>File non trovato!<!--CLSIRPCP-->", Site.Get("/nothere.png"));
        }

        [Fact]
        public void PortAnswersCountIpAndRunsCode()
        {
            // "0" answers a count, and "2" answers the myip that Site wrote into set.ini.
            Assert.True(int.Parse(Encoding.ASCII.GetString(Site.Send(Site.Port, "0"))) >= 1);
            Assert.Equal(Site.MyIp, Encoding.ASCII.GetString(Site.Send(Site.Port, "2")));
            Directory.CreateDirectory("files/temp/555");
            File.WriteAllText("files/temp/555/c.var", Uri.EscapeDataString("varz=7"));
            // "1|555|c" runs the code stored in c.var for pool 555 and answers nothing; the result
            // is written afterwards, hence the wait.
            Assert.Empty(Site.Send(Site.Port, "1|555|c"));
            Site.Until(() => File.ReadAllText("files/temp/555/z.var") == "7");
        }

        [Fact]
        public void ServerIsAnnouncedToChefOnChefPort()
        {
            Site.Until(() => Site.Chef.Pending());
            using (var c = Site.Chef.AcceptTcpClient())
            {
                Assert.Equal("0|" + Site.MyIp, new StreamReader(c.GetStream()).ReadToEnd());
            }
        }

        [Fact]
        public void UniqueServerConversesOnOneConnection()
        {
            File.WriteAllText("files/www/index.sir", "<?sir echo \"[\".firstdata.\"]\"; echo \"[\".receive(64).\"]\"; ?>");
            File.WriteAllText("set.ini", "port=19053\nis_unic=1\n");
            Site.Start(() => Program.Main(new string[0]));
            Site.Listening(19053);
            using (TcpClient c = new TcpClient("127.0.0.1", 19053))
            {
                NetworkStream ns = c.GetStream();
                ns.Write(Encoding.ASCII.GetBytes("hello"), 0, 5);
                byte[] b = new byte[256];
                string got = "";
                int n;
                while (!got.Contains("]") && (n = ns.Read(b, 0, b.Length)) > 0) got += Encoding.ASCII.GetString(b, 0, n);
                Assert.EndsWith("[hello]<!--CLSIRPCP-->", got);
                // "hello" became firstdata; this second send is what receive(64) gets, and the end
                // of the page closes the connection.
                ns.Write(Encoding.ASCII.GetBytes("world"), 0, 5);
                Assert.Equal("[world]<!--CLSIRPCP-->", new StreamReader(ns).ReadToEnd());
            }
        }
    }
}
