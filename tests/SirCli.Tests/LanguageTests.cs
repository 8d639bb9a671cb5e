/*
 * Each test serves page code from files/www and checks what comes back. Site.Page drops the header
 * block and the cluster markers, while Site.Get keeps both, so the regex checks match the markers
 * around the output. Some tests start another server on its own port from a rewritten set.ini.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace SirCli.Tests
{
    /// <summary>The page language, through pages served as the program serves them.</summary>
    [Collection("folder")]
    public class LanguageTests
    {
        [Fact]
        public void MultiplyAndDivideLeftToRight()
        {
            // 2+3*4 gives 20: operators are taken left to right, as (2+3)*4, with no precedence.
            Assert.Equal("12,3,20", Site.Page("<?sir echo 3*4; echo \",\"; echo 12/4; echo \",\"; echo 2+3*4; ?>"));
        }

        [Fact]
        public void CompoundAssignmentTakesTheVariableFirst()
        {
            // 5-3 and 6/3 both give 2; with the operands swapped they would give -2 and 0.5.
            Assert.Equal("2,2", Site.Page("<?sir var a=5; a-=3; var b=6; b/=3; echo a.\",\".b; ?>"));
        }

        [Fact]
        public void BracedIfElseNestedAndElseIfChain()
        {
            // With b=9: 9>7 prints big, 9<7 falls to small, the inner 9>10 falls to B, and the
            // chain passes x and stops at 9>8 for y.
            Assert.Equal("big|small|B|y", Site.Page(@"<?sir var b=9;
if (b>7) { echo ""big|""; } else { echo ""small|""; }
if (b<7) { echo ""big|""; } else { echo ""small|""; }
if (b>3) { if (b>10) { echo ""A|""; } else { echo ""B|""; } }
if (b>10) { echo ""x""; } else if (b>8) { echo ""y""; } else { echo ""z""; } ?>"));
        }

        [Fact]
        public void StopOnlyWhenConditionHolds()
        {
            // b is declared again as 9, so the second stop fires before "off".
            Assert.Equal("on", Site.Page("<?sir var b=3; if (b>7) stop; echo \"on\"; var b=9; if (b>7) stop; echo \"off\"; ?>"));
        }

        [Fact]
        public void FunctionsWithOneAndSeveralParameters()
        {
            Assert.Equal("5,16", Site.Page("<?sir function add(a,b) { return a+b; } function sq(x) { return x*x; } echo add(2,3).\",\".sq(4); ?>"));
        }

        [Fact]
        public void PercentInStringLiteral()
        {
            Assert.Equal("50%,1", Site.Page("<?sir echo \"50%\"; echo \",\"; echo 7%3; ?>"));
        }

        [Fact]
        public void IncludeTwiceFromThePageFolderWithOneHeader()
        {
            Directory.CreateDirectory("files/www/inc");
            File.WriteAllText("files/www/inc/a.sir", "<i>A</i>");
            File.WriteAllText("files/www/inc/b.sir", "<?sir echo \"B\"; ?>");
            // Naming the page inc/main.sir makes the includes look in files/www/inc; a.sir has no
            // code block, so its text passes through as is.
            string body = Site.Page("<p><?sir include(a.sir); include(b.sir); ?></p>", "inc/main.sir");
            Assert.Equal("<p><i>A</i>B</p>", body);
        }

        [Fact]
        public void NumSesWithoutArgumentReturnsSession()
        {
            Assert.Equal("42", Site.Page("<?sir num_ses(42); echo num_ses(); ?>"));
        }

        [Fact]
        public void OverRunsCodeInThreadAndStopOverLetsPageGoOn()
        {
            // The page sleeps 1000 ms so that the thread's "hi" arrives before the response ends.
            Assert.Equal("hi", Site.Page("<?sir var m=\"hi\"; var c=\"echom;\"; over(c); sleep(1000); ?>"));
            File.WriteAllText("files/www/stop.sir", "<?sir var t=over(\"sleep(3000);\"); stopOver(t); echo \"after\"; ?>");
            // stopOver ends the thread inside its 3 s sleep, so only "after" is printed.
            Assert.Matches("^HTTP/1.0 200 OK [^<]*\r\n\r\n<!--CLSIRPCP-->after<!--CLSIRPCP-->$", Site.Get("/stop.sir"));
            // A thread that echoes after its page has closed must not end the server's process.
            File.WriteAllText("files/www/late.sir", "<?sir var m=\"late\"; var c=\"sleep(200);echom;\"; over(c); ?>");
            File.WriteAllText("set.ini", "port=19054\n");
            // A separate process lets HasExited show whether the late echo ended it.
            using (Process server = Process.Start(new ProcessStartInfo("mono", "\"" + typeof(Program).Assembly.Location + "\"") { UseShellExecute = false }))
            {
                Site.Listening(19054);
                Site.Send(19054, "GET /late.sir HTTP/1.0\r\n\r\n");
                Thread.Sleep(800);
                Assert.False(server.HasExited);
                server.Kill();
            }
        }

        [Fact]
        public void FailingStatementStopsThePageWithErrIniTextOnlyWhenGetFatalErr()
        {
            // Error 5 in err.ini reads call=Bad call, so the failed num_ses(x) prints Bad call and
            // nothing after it.
            Assert.Equal("<p>a</p>Bad call", Site.Page("<p>a</p><?sir num_ses(x); echo \"more\"; ?>"));
            File.WriteAllText("files/www/fail.sir", "<?sir num_ses(x); echo \"more\"; ?>");
            Assert.Matches("^HTTP/1.0 200 OK [^<]*\r\n\r\n<!--CLSIRPCP-->Bad call<!--CLSIRPCP-->$", Site.Get("/fail.sir"));
            // This set.ini lacks get_fatal_err, so the server on 19055 prints neither the error
            // text nor any later output.
            File.WriteAllText("set.ini", "port=19055\n");
            Site.Start(() => Program.Main(new string[0]));
            Site.Listening(19055);
            string quiet = Encoding.UTF8.GetString(Site.Send(19055, "GET /fail.sir HTTP/1.0\r\n\r\n"));
            Assert.DoesNotContain("Bad call", quiet);
            Assert.DoesNotContain("more", quiet);
        }

        [Fact]
        public void SquareOfVariable()
        {
            Assert.Equal("9", Site.Page("<?sir var x=3; echo x:2(); ?>"));
        }

        [Fact]
        public void DllPlugin()
        {
            Directory.CreateDirectory("lib");
            File.Copy(typeof(TestPlugin.Plugin).Assembly.Location, "lib/plug.dll", true);
            // MainSir joins the arguments with "+", so add(2,3) comes back as "2+3".
            Assert.Equal("2+3", Site.Page("<?sir import(plug); var v=\"plug\"; echo v:add(2,3); ?>"));
        }
    }
}
