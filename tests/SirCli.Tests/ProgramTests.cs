/*
 * Checks the server from outside, through a page beside a static file, host names mapped to
 * folders by dom.ini, and the pool that each connection gets. It also checks Main with a script
 * path, whose Script and SirConsole forms are found in Application.OpenForms while they run.
 * Script writes the code to a file for Main to read.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace SirCli.Tests
{
    [Collection("folder")]
    public class ProgramTests
    {
        [Fact]
        public void ServerAnswersPageAndStaticFile()
        {
            File.WriteAllText("files/www/a.txt", "plain");
            Assert.Equal("<b>hi</b>", Site.Page("<b><?sir echo \"hi\"; ?></b>"));
            string resp = Site.Get("/a.txt");
            Assert.StartsWith("HTTP/1.0 200 OK", resp);
            // A static file carries no markers, unlike page output.
            Assert.EndsWith("\r\n\r\nplain", resp);
        }

        [Fact]
        public void DomIniServesEachHostFromItsOwnFolder()
        {
            Directory.CreateDirectory("files/www/one");
            Directory.CreateDirectory("files/www/www2");
            File.WriteAllText("files/www/one/index.sir", "one");
            File.WriteAllText("files/www/www2/index.sir", "www2");
            File.WriteAllText("dom.ini", "www.site.test=/www2\r\nsite.test=/one\r\n");
            string one = Encoding.ASCII.GetString(Site.Send(Site.Port, "GET / HTTP/1.0\r\nHost: site.test\r\n\r\n"));
            string www2 = Encoding.ASCII.GetString(Site.Send(Site.Port, "GET / HTTP/1.0\r\nHost: www.site.test\r\n\r\n"));
            // Deleted before the asserts, so a failing assert still leaves no dom.ini behind.
            File.Delete("dom.ini");
            Assert.EndsWith("\r\n\r\n<!--CLSIRPCP-->one<!--CLSIRPCP-->", one);
            Assert.EndsWith("\r\n\r\n<!--CLSIRPCP-->www2<!--CLSIRPCP-->", www2);
        }

        [Fact]
        public void ScriptWindowShowsOutput()
        {
            Site.Start(() => Program.Main(new[] { Script("<?sir echo \"hello\"; echo \"<br>world\"; ?>") }));
            // res keeps the raw <br>; tags are stripped only on the way into the text box.
            Site.Until(() => Application.OpenForms.OfType<Script>().Any(s => s.res.Contains("hello<br>world")));
        }

        [Fact]
        public void PrintfLandsInConsoleGrid()
        {
            Site.Start(() => Program.Main(new[] { Script("<?sir showConsole(); gotoxy(2,1); printf(\"ab\"); ?>") }));
            SirConsole con = null;
            // gotoxy(2,1) puts 'a' in cell [2,1], and printf moves one cell on, so 'b' lands in
            // [3,1].
            Site.Until(() => (con = Application.OpenForms.OfType<SirConsole>().FirstOrDefault(c => c.mysir.caras[2, 1] == 'a' && c.mysir.caras[3, 1] == 'b')) != null);
            // Every panel is painted black on its first pass, down to its last cell.
            Site.Until(() => con.Controls.OfType<PictureBox>().All(p => { Bitmap b = (Bitmap)p.Image; return b.GetPixel(b.Width - 1, b.Height - 1).ToArgb() == Color.Black.ToArgb(); }));
            // Once the console is closed, its drawing threads end rather than spin.
            con.Invoke((MethodInvoker)con.Close);
            Thread.Sleep(500);
            TimeSpan cpu = Process.GetCurrentProcess().TotalProcessorTime;
            Thread.Sleep(1000);
            // After half a second to settle, the next second may use at most 500 ms of CPU.
            Assert.InRange((Process.GetCurrentProcess().TotalProcessorTime - cpu).TotalMilliseconds, 0, 500);
        }

        [Fact]
        public void EachConnectionGetsTheNextPool()
        {
            int first = int.Parse(Site.Page("<?sir echo get_pool(); ?>"));
            Assert.Equal(first + 1, int.Parse(Site.Page("<?sir echo get_pool(); ?>")));
        }

        private static string Script(string code)
        {
            // The same code gives the same name; the uint cast keeps a minus sign out of it.
            string name = "s" + (uint)code.GetHashCode() + ".sir";
            File.WriteAllText(name, code);
            return name;
        }
    }
}
