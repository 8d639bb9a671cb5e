/*
 * Runs scripts written between "<?sir" and "?>" markers, either for one request read from an
 * accepted TCP client or, through scripting(), offline, where output is appended to a styled
 * string in sc.res. HandleConnection reads one buffer and branches on its first character; for
 * requests starting with G or P it maps the path under files/www, builds headers and runs the file
 * through readCode or sends its bytes. readCode hides literals and bracket groups as numbered
 * placeholder files, read runs ';'-separated statements, and oper evaluates expressions
 * recursively, calling function for built-ins. Variables and placeholders are files under
 * temp/<numpool>/.
 */
using System;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using System.IO;
using System.Text.RegularExpressions;
using System.Reflection;

namespace SirCli
{
    /// <summary>
    /// SirVer
    /// </summary>
    public class Sir
    {

        /// <summary>
        /// Raw request text from the first buffer read; getHead and fun_post parse it, so headers
        /// or body bytes beyond that buffer are not seen.
        /// </summary>
        public string theheader = "";
        /// <summary>
        /// Response header lines built up during a request; "Connection: close" and the blank line
        /// are appended at the moment the first body output is sent.
        /// </summary>
        public string fHeader = "";
        /// <summary>
        /// Offline display target: refScript writes its res, and the console functions set its
        /// input, list, msgbox and menu fields and wait on some of them.
        /// </summary>
        public Script sc;
        /// <summary>
        /// Set by a "break" statement; fun_while and fun_for clear it on entry and stop looping
        /// once it is set.
        /// </summary>
        public bool breakit = false;
        /// <summary>
        /// Closing character of every "%?&amp;N" placeholder, also used inside the "!|!"
        /// function-definition separator and as a scratch marker in howMany, so text holding it is
        /// miscounted there.
        /// </summary>
        public char salv = '|';
        /// <summary>
        /// Source of the requested .sir file, kept so gterr can find the source line of a failing
        /// statement.
        /// </summary>
        private string initcode = "";
        /// <summary>
        /// Statement read is running at the moment; gterr searches the source for it to report
        /// where an error happened.
        /// </summary>
        private string nowistc = "";
        /// <summary>
        /// Pending echo output; numbint reaches the flush threshold of 1 on every echo, so each
        /// echo is sent at once.
        /// </summary>
        private string accret = "";
        /// <summary>
        /// Query string after '?', split into name=value pairs by fun_req.
        /// </summary>
        private string url_req = "";
        private string filedir = "";
        /// <summary>
        /// Path of the file being included; empty outside include, in which case gterr reads line
        /// numbers from initcode.
        /// </summary>
        private string areyounow = "";
        /// <summary>
        /// Cleared by gterr after an error; read and readCode check it and stop running further
        /// statements and blocks.
        /// </summary>
        private bool gogo = true;
        /// <summary>
        /// Path of the requested file; include resolves relative to its directory and plugins
        /// receive it as an argument.
        /// </summary>
        private string filepos = "";
        /// <summary>
        /// HTTP status line; HandleConnection sets 200 OK and header_chef replaces it before
        /// headers are sent.
        /// </summary>
        private string chefhead = "";
        /// <summary>
        /// Appended after ':' to the path in every remote file request.
        /// </summary>
        private string limitpath = "";
        /// <summary>
        /// True until HandleConnection starts; while set, sendData appends to the javascript string
        /// instead of writing to the socket.
        /// </summary>
        private bool offline = true;
        private SirLib lib = new SirLib();
        /// <summary>
        /// Selects the temp/&lt;numpool&gt;/ directory that holds this instance's variables and
        /// placeholders; set_pool changes it for all later reads and writes.
        /// </summary>
        public int numpool = 0;
        private int numbint = 0;

        /// <summary>
        /// Shared by every instance: incremented for each accepted client and decremented when it
        /// closes or fails, then printed.
        /// </summary>
        private static int connections = 0;

        /// <summary>
        /// Slots for threads started by over(); fun_over reuses slots cyclically from index 0 after
        /// 1024 starts.
        /// </summary>
        private Thread[] thr = new Thread[1024];
        private string retext = "";
        /// <summary>
        /// Set once the status line and headers have been written; every path that sends body text
        /// checks it first, so headers go out exactly once per request.
        /// </summary>
        private bool firstsendecho = false;
        /// <summary>
        /// Filled by files on a read_bytes request in both modes and read back by read_bytes.
        /// </summary>
        private byte[] buf_data;
        /// <summary>
        /// While true sendBytes drops everything; set after a redirect has been sent and for
        /// virtual-instance requests, which produce no reply.
        /// </summary>
        private bool isover = false;

        /// <summary>
        /// Last placeholder number handed out by setVirg; it only increases, so each stored group
        /// gets its own .vir file within the pool.
        /// </summary>
        public int numvirg = 0;
        /// <summary>
        /// Picks the temp/ses/&lt;sesnum&gt;/ directory used by set_ses and get_ses.
        /// </summary>
        public int sesnum = 0;
        /// <summary>
        /// Copy of mc.isdistr; when true every file operation is sent to the peer named in
        /// files/mem.ini instead of the local files/ tree.
        /// </summary>
        private bool mcisdistr = false;
        /// <summary>
        /// Set by fun_if when its condition is false, letting a following else statement run;
        /// cleared when a branch runs.
        /// </summary>
        private bool uelese = false;
        /// <summary>
        /// Set by a "stop" statement (or an if whose true body contains stop); read returns at once
        /// until fun_gravity clears it.
        /// </summary>
        private bool isgrav = false;
        /// <summary>
        /// Index of the next thr slot fun_over will fill.
        /// </summary>
        private int nthr = 0;
        /// <summary>
        /// Script text run by scripting() in offline mode.
        /// </summary>
        public string code = "";
        public Server mc;
        /// <summary>
        /// Offline output collected by setScript; refScript wraps it into sc.res each time.
        /// </summary>
        public string javascript = "";
        /// <summary>
        /// Aborts the thread in each of the 1024 slots; empty slots are null and the exception that
        /// raises is caught per slot, so the loop always visits every slot.
        /// </summary>
        public void exiting()
        {
            for (int i = 0; i < thr.Length; i++)
            {
                try
                {
                    thr[i].Abort();
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// Maps an extension to a MIME type by exact, case-sensitive match; unknown ones give "",
        /// which HandleConnection may still replace with "image" or "text/html" from mc's lists.
        /// </summary>
        private String getContentType(String fr)
        {
            String t = "";
            if (fr == "js")
            {
                t = "text/javascript";
            }
            if (fr == "ogg")
            {
                t = "audio/ogg";
            }
            if (fr == "pdf")
            {
                t = "application/pdf";
            }
            if (fr == "zip")
            {
                t = "application/zip";
            }
            if (fr == "xhtml")
            {
                t = "application/xhtml+xml";
            }
            if (fr == "mp4")
            {
                t = "video/mp4";
            }
            if (fr == "mp3")
            {
                t = "audio/mpeg";
            }
            if (fr == "css")
            {
                t = "text/css";
            }
            return t;
        }
        /// <summary>
        /// Reads dom.ini as ASCII lines of the form host=dir and returns the text after the first
        /// '=' for the matching host, so "localhost=/a" turns files/www into files/www/a; no match,
        /// a missing file or any failure gives "".
        /// </summary>
        private string getDir(string host)
        {
            try
            {
                // getHead returns the text after the first ':' with its leading space, so "Host:
                // localhost:8080" arrives as " localhost" and only matches once spaces are
                // removed.
                host = host.Replace(" ", "");
                byte[] sourceArray = File.ReadAllBytes("dom.ini");
                String genv = System.Text.Encoding.ASCII.GetString(sourceArray);
                foreach (string linea in genv.Replace("\r", "").Split('\n'))
                {
                    string[] splt = linea.Split('=');
                    if (splt[0] == host)
                    {
                        return splt[1];
                    }
                }
            }
            catch
            {

            }
            return "";
        }
        /// <summary>
        /// Resolves both the site root and the requested file to absolute paths and accepts the
        /// file only if its path starts with the root plus a separator, so "www/../x" resolves
        /// outside and is refused; any exception refuses too.
        /// </summary>
        private bool inWebRoot(string file)
        {
            try
            {
                string root = Path.GetFullPath("files/www" + getDir(getHead("Host")));
                if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    root += Path.DirectorySeparatorChar;
                }
                string full = Path.GetFullPath("files/" + file);
                return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Matches by substring, not equality: "xhtml" matches a list holding "html"; returns on
        /// the first hit and false for an empty list.
        /// </summary>
        private bool inFormats(string format, string[] formats)
        {
            bool bl = false;
            foreach (string fd in formats)
            {
                if (format.Contains(fd))
                {
                    bl = true;
                    break;
                }
            }
            return bl;
        }
        /// <summary>
        /// Takes the second space-separated token of the request line as the path, puts "www" plus
        /// the host's directory in front and returns it with any query kept; e.g. "GET /a.css?v=1
        /// HTTP/1.0" with no host mapping gives "www/a.css?v=1".
        /// </summary>
        public string getFile(string head)
        {
            if (head.Split(' ').Length > 1)
            {
                string e = getDir(getHead("Host"));
                string a = "www" + e + head.Split(' ')[1];
                e = "www" + e;
                String[] sep = a.Split('/');
                // The last path segment is taken before the query is cut off, so a '.' inside the
                // query also counts as an extension here.
                string f = sep[sep.Length - 1];
                string query = "";
                if (a.Contains("?"))
                {
                    string[] vrb = a.Split('?');
                    a = a.Replace("?" + vrb[1], "");
                    query = "?" + vrb[1];
                }
                bool redir = false;
                // A segment without '.' names a directory: "/docs/" gives an empty segment and
                // looks for www/docs/index.sir, while "/docs" looks for www/docsindex.sir,
                // normally misses, and is redirected to "docs/".
                if (!f.Contains("."))
                {
                    if (!fileExist(a + "index.sir"))
                    {
                        redir = true;
                    }
                    else
                    {
                        a += "index.sir";
                    }
                }
                else
                {
                    // A name with '.' that is an existing directory and not a file is redirected
                    // as well.
                    if (!fileExist(a) && dirExist(a))
                    {
                        redir = true;
                    }
                }
                if (redir)
                {
                    // header_chef runs the text through oper, where "302 Found" reads as an
                    // undefined variable and then falls back to itself because it starts with a
                    // digit, giving "HTTP/1.0 302 Found".
                    fun_header_chef("302 Found");
                    setHead("location", f + "/", false);
                    // Headers and blank line go out straight away; isover then blocks all later
                    // output, so the 404 or page that HandleConnection would send next is dropped.
                    sendData(chefhead + fHeader + "\r\n");
                    firstsendecho = true;
                    isover = true;
                }
                return a.Replace("//", "/") + query;
            }
            return "";
        }
        /// <summary>
        /// Returns the text after the last '.', e.g. "a.tar.gz" gives "gz"; a path with no '.' is
        /// treated as a script and gives "sir".
        /// </summary>
        public string getFormat(string head)
        {
            if (!head.Contains(".")) return "sir";
            return head.Split('.')[head.Split('.').Length - 1];
        }
        /// <summary>
        /// Both branches of files leave the content in buf_data, so the field is read after the
        /// call rather than the text it returns.
        /// </summary>
        private byte[] read_bytes(string file)
        {
            files("read_bytes", new string[] { file });
            return buf_data;
        }
        /// <summary>
        /// Routes one file request by name: to the peer over TCP when mcisdistr is set, otherwise
        /// to the local helpers; exist and create answer "1" or "0", read and list return text, and
        /// anything else gives "".
        /// </summary>
        private string files(string fun, string[] req)
        {
            if (mcisdistr)
            {
                // The peer host is the whole of files/mem.ini with line breaks removed; a new
                // connection to port 9051 is opened for each call.
                byte[] sourceArray = System.IO.File.ReadAllBytes("files/mem.ini");
                string rphost = System.Text.Encoding.Default.GetString(sourceArray).Replace("\n", "").Replace("\r", "");
                TcpClient c = new TcpClient();
                c.Connect(rphost, 9051);
                NetworkStream n = c.GetStream();
                byte[] buffer;
                // Requests have the form op|path:limitpath, with a write adding |content; e.g.
                // reading temp/0/x.var sends "read|temp/0/x.var:" followed by limitpath.
                string af = req[0] + ":" + limitpath;
                if (fun == "write")
                {
                    string st = "write|" + af + "|" + req[1];
                    sourceArray = System.Text.Encoding.Default.GetBytes(st);
                    n.Write(sourceArray, 0, sourceArray.Length);
                    // A write closes the stream without waiting for a reply and falls through to
                    // return "".
                    n.Close();
                }
                else
                {
                    string dat = fun + "|" + af;
                    sourceArray = Encoding.Default.GetBytes(dat);
                    n.Write(sourceArray, 0, sourceArray.Length);
                    string responseData = "";
                    MemoryStream raw = new MemoryStream();
                    // Reads until the peer closes the connection (Read returns 0), keeping the
                    // reply both as text for the caller and as raw bytes for read_bytes.
                    while (true)
                    {
                        buffer = new byte[1024];
                        Int32 b = n.Read(buffer, 0, buffer.Length);
                        if (b == 0)
                        {
                            break;
                        }
                        raw.Write(buffer, 0, b);
                        responseData += System.Text.Encoding.Default.GetString(buffer, 0, b);
                    }
                    n.Close();
                    buf_data = raw.ToArray();
                    return responseData;
                }
            }
            else
            {

                // Each name is tested separately; write, delete and read_bytes fall through to
                // return "", and an unknown name does nothing.
                if (fun == "write")
                {
                    writeFile(req[0], req[1], true);
                }
                if (fun == "delete_dir")
                {
                    deledeDir(req[0]);
                }
                if (fun == "delete_file")
                {
                    deleteFile(req[0]);
                }
                if (fun == "exist_dir")
                {
                    if (dirExist(req[0])) { return "1"; }
                    return "0";
                }
                if (fun == "read")
                {
                    return readFile(req[0], true);
                }
                if (fun == "read_bytes")
                {
                    // Reads files/<path> whole into buf_data; a missing file throws to the caller.
                    buf_data = System.IO.File.ReadAllBytes("files/" + req[0]);
                }
                if (fun == "create_dir")
                {
                    if (createDir(req[0])) { return "1"; }
                    return "0";
                }
                if (fun == "exist_file")
                {
                    if (fileExist(req[0])) { return "1"; }
                    return "0";
                }
                if (fun == "list")
                {
                    return list(req[0]);
                }
            }
            return "";
        }

        /// <summary>
        /// Checks files/&lt;path&gt; locally, or asks the peer and treats only the reply "1" as
        /// true.
        /// </summary>
        private bool fileExist(string file)
        {
            if (mcisdistr)
            {
                string[] req = new String[] { file };
                string exs = files("exist_file", req);
                if (exs == "1") { return true; }
                return false;
            }
            else
            {
                return System.IO.File.Exists("files/" + file);
            }
        }
        /// <summary>
        /// Uses the path exactly as given, without the files/ prefix the other helpers add; with
        /// mcisdistr set it does nothing.
        /// </summary>
        private void deleteFile(string file)
        {
            if (!mcisdistr)
            {
                System.IO.File.Delete(file);
            }
        }
        /// <summary>
        /// Removes the directory with everything in it, using the path as given; does nothing when
        /// mcisdistr is set.
        /// </summary>
        private void deledeDir(string dir)
        {
            if (!mcisdistr)
            {
                System.IO.Directory.Delete(dir, true);
            }
        }
        /// <summary>
        /// Joins the file names of files/&lt;dir&gt; with "!|!" after each, the separator fun_ar
        /// splits on; subdirectories are skipped and a missing directory gives "".
        /// </summary>
        private string list(string dir)
        {
            string req = "";
            if (System.IO.Directory.Exists("files/" + dir))
            {
                System.IO.DirectoryInfo di = new System.IO.DirectoryInfo("files/" + dir);
                System.IO.FileInfo[] rgFiles = di.GetFiles("*");
                foreach (System.IO.FileInfo fi in rgFiles)
                {
                    req += fi.Name + "!|!";
                }
            }
            return req;
        }
        private bool dirExist(string file)
        {
            if (mcisdistr)
            {
                string[] req = new String[] { file };
                string exs = files("exist_dir", req);
                if (exs == "1") { return true; }
                return false;
            }
            else
            {
                return System.IO.Directory.Exists("files/" + file);
            }
        }
        /// <summary>
        /// Creating locally returns true even when the directory already exists; remotely only a
        /// "1" reply counts.
        /// </summary>
        private bool createDir(string dir)
        {
            if (mcisdistr)
            {
                string[] req = new String[] { dir };
                string crd = files("create_dir", req);
                if (crd == "1") { return true; }
                return false;
            }
            else
            {
                System.IO.Directory.CreateDirectory("files/" + dir);
                return true;
            }
        }
        /// <summary>
        /// Turns backslashes into '/' and collapses "//", then reads files/&lt;path&gt; with the
        /// system default encoding; a missing file gives "", which is how undefined variables read
        /// as empty.
        /// </summary>
        private string readFile(string file, bool local)
        {
            if (mcisdistr)
            {
                string[] req = new String[] { file };
                return files("read", req);
            }
            else
            {
                file = file.Replace("\\", "/").Replace("//", "/");
                if (!System.IO.File.Exists("files/" + file))
                {
                }
                else
                {
                    byte[] sourceArray = System.IO.File.ReadAllBytes("files/" + file);
                    return System.Text.Encoding.Default.GetString(sourceArray);
                }
            }
            return "";
        }
        /// <summary>
        /// Replaces the file's whole content; WriteLine adds a newline, which is why getVar,
        /// getVirg and get_ses strip line breaks when reading back.
        /// </summary>
        private void writeFile(string tfile, string write, bool local)
        {
            //Scrive da zero
            if (mcisdistr)
            {
                string[] req = new String[] { tfile, write };
                files("write", req);
            }
            else
            {
                tfile = tfile.Replace("\\", "/");
                // The directory must already exist; scripting and HandleConnection create
                // temp/<numpool>/ before any script runs.
                System.IO.StreamWriter fileout = new StreamWriter("files/" + tfile);
                fileout.WriteLine(write);
                fileout.Close();
            }
        }
        /// <summary>
        /// Returns a new array with n1 followed by n2, used to send headers and file bytes in one
        /// write.
        /// </summary>
        private byte[] unionB(byte[] n1, byte[] n2)
        {
            byte[] rets = new byte[n1.Length + n2.Length];
            int ret = 0;
            foreach (byte a in n1)
            {
                rets[ret] = a;
                ret++;
            }
            foreach (byte a in n2)
            {
                rets[ret] = a;
                ret++;
            }
            return rets;
        }
        /// <summary>
        /// Appends to the offline output and rebuilds sc.res at once.
        /// </summary>
        private void setScript(string text)
        {
            javascript += text;
            refScript();
        }
        /// <summary>
        /// Wraps the whole offline output in one div with fixed colours and font each time,
        /// replacing the previous res.
        /// </summary>
        private void refScript()
        {
            sc.res = "<div style=\"color:#00FF66;background-color:black;width:100%;height:100%;font-size:16px;font-family: Verdana;\" id=\"pg\">" + javascript + "</div>";
        }
        private string byteToString(byte[] text)
        {
            return System.Text.Encoding.Default.GetString(text);
        }
        private byte[] stringToByte(string text)
        {
            return System.Text.Encoding.Default.GetBytes(text);
        }
        /// <summary>
        /// Offline, turns each backslash-apostrophe pair back into a double quote, since readCode
        /// turned \" into an apostrophe, and appends the text to the display.
        /// </summary>
        private void sendData(string text)
        {
            if (offline)
            {
                setScript(text.Replace("\\'", "\""));
                refScript();
            }
            else
            {
                // Distributed mode tags every chunk with a fixed marker before sending.
                if (mcisdistr) { text += "<!--CLSIRPCP-->"; }
                byte[] sourceArray = stringToByte(text);
                sendBytes(sourceArray);
            }
        }
        /// <summary>
        /// Does nothing once isover is set; offline it goes back through sendData, so both offline
        /// paths end in setScript.
        /// </summary>
        private void sendBytes(byte[] text)
        {
            if (!isover)
            {
                if (offline)
                {
                    sendData(System.Text.Encoding.Default.GetString(text));
                }
                else
                {
                    ns.Write(text, 0, text.Length);
                    // Pauses one millisecond per 20,000 bytes, with integer division: a
                    // 50,000-byte write waits 2 ms and anything under 20,000 bytes does not wait.
                    Thread.Sleep(text.Length / 20000);
                }
            }
        }
        /// <summary>
        /// Offline entry point: makes the pool directory, defines true and false as "1" and "0",
        /// which is what comparisons return, then runs code; exceptions are only printed.
        /// </summary>
        public void scripting()
        {
            try
            {
                if (!dirExist("temp/" + numpool.ToString() + "/"))
                {
                    createDir("temp/" + numpool.ToString() + "/");
                }
                offline = true;
                setVar("true", "1");//The main func read arg 0=1 True
                setVar("false", "0");
                refScript();
                readCode(code);
            }
            catch (Exception f)
            {
                Console.WriteLine(f.ToString());
            }
        }
        /// <summary>
        /// Last key code written from outside; fun_getChar clears it and waits until it is set
        /// again.
        /// </summary>
        public char digkey = '\0';
        public char nowch = '\0';
        /// <summary>
        /// Cursor for printf on the 55 by 35 character grid; gotoxy keeps it at most 54 and 34.
        /// </summary>
        public int curX = 0;
        public int curY = 0;
        public bool updatec = true;
        /// <summary>
        /// Character, colour and background grids indexed [column, row], written together by
        /// printf.
        /// </summary>
        public char[,] caras = new char[55, 35];
        public char[,] colors = new char[55, 35];
        public char[,] sfondos = new char[55, 35];
        private char colorn = (char)15;//15 = white
        private char sfondon = (char)0;//0 = black
        /// <summary>
        /// Stream of the single accepted client, used for every reply and by receive.
        /// </summary>
        private NetworkStream ns;
        /// <summary>
        /// Must be set before HandleConnection runs; it is used for one AcceptTcpClient and then
        /// cleared, so each instance serves one connection.
        /// </summary>
        public TcpListener threadListener;

        /// <summary>
        /// Accepts one client, reads one buffer of mc.byteload bytes, and branches on its first
        /// character: "1" runs script for a virtual instance, "0" and "2" answer with the
        /// connection count and mc.myip, and G or P is served as a request; the stream closes
        /// afterwards.
        /// </summary>
        public void HandleConnection(Object state)
        {
            try
            {
                offline = false;
                mcisdistr = mc.isdistr;
                byte[] buffer = new byte[mc.byteload];
                TcpClient con = threadListener.AcceptTcpClient();
                threadListener = null;
                ns = con.GetStream();
                connections++;
                Console.WriteLine("\nNew client accepted: {0} active connections", connections);
                string data = "";
                // A single Read may return fewer bytes than the request holds; unfilled buffer
                // bytes stay zero and are stripped below.
                ns.Read(buffer, 0, buffer.Length);
                string kind = Encoding.Default.GetString(buffer).ToCharArray()[0].ToString();
                // With mc.isunicsvr set, the whole buffer becomes the variable firstdata and
                // www/index.sir runs for every client, whatever the first character.
                if (mc.isunicsvr)
                {
                    setVar("firstdata", Encoding.Default.GetString(buffer).Replace("\0", ""));
                    readCode(readFile("www/index.sir", false));
                }
                else
                {
                    if (kind == "1")
                    {
                        //Thread of virtualized instance of Sir
                        isover = true;
                        // The text is read as fields split by '|': the second is the pool number
                        // and the third is evaluated by oper and its result run as statements,
                        // e.g. "1|3|x" uses pool 3.
                        string str = Encoding.ASCII.GetString(buffer).Replace("\0", "");
                        string[] sp = str.Split('|');
                        numpool = Convert.ToInt32(sp[1]);
                        read(oper(sp[2]));
                    }
                    if (kind == "0")
                    {
                        sendBytes(Encoding.Default.GetBytes(connections.ToString()));
                    }
                    if (kind == "2")
                    {
                        sendBytes(Encoding.Default.GetBytes(mc.myip));
                    }
                    if (kind == "G" || kind == "P")
                    {
                        // getFile runs before fHeader is reset below, so a redirect it sends
                        // carries only its own location header.
                        theheader = data = Encoding.ASCII.GetString(buffer).Replace("\0", "");
                        string File2Exe = getFile(data);
                        if (File2Exe.Contains("?"))
                        {
                            url_req = File2Exe.Split('?')[1];
                            File2Exe = File2Exe.Split('?')[0];
                        }
                        string fformat = getFormat(File2Exe);
                        // Defaults for a normal reply; script code may change chefhead or append
                        // headers until the first output is written.
                        chefhead = "HTTP/1.0 200 OK \r\n";
                        fHeader = "Server: SirVer 2 \r\n";
                        fHeader += "X-Powered-By: SirVer Script \r\n";
                        fHeader += "Vary: Accept-Encoding,Cookie \r\n";
                        fHeader += "Cache-Control: private, s-maxage=0, max-age=0, must-revalidate \r\n";
                        fHeader += "Content-Language: it \r\n";
                        string contentType = getContentType(fformat);
                        // The image and html lists are checked after getContentType, so a match
                        // there overrides the type from the extension.
                        if (inFormats(fformat, mc.forimage))
                        {
                            contentType = "image";
                        }
                        if (inFormats(fformat, mc.forhtml))
                        {
                            contentType = "text/html";
                        }
                        fHeader += "Content-Type: " + contentType + "; charset=utf-8 \r\n";
                        filepos = File2Exe;
                        fileExist(File2Exe);
                        // The file is served only if it resolves inside the host's web root,
                        // exists, and its path does not contain ".ghost"; anything else gets
                        // mc.err404.
                        if (inWebRoot(File2Exe)
                            && (fileExist(File2Exe))
                            && (!File2Exe.Contains(".ghost")))
                        {
                            if (fformat == "sir")
                            {
                                if (!dirExist("temp/" + numpool.ToString() + "/"))
                                {
                                    createDir("temp/" + numpool.ToString() + "/");
                                }
                                // Stores a double-quote character as a placeholder before the
                                // page's code runs.
                                setVirg("\"");
                                initcode = readFile(File2Exe, false);
                                readCode(initcode);
                                // A script that produced no output still needs the status line and
                                // headers sent.
                                if (!firstsendecho)
                                {
                                    fHeader += ("Connection: close \r\n\r\n");
                                    sendData(chefhead + fHeader);
                                    firstsendecho = true;
                                }
                            }
                            else
                            {
                                fHeader = (chefhead + fHeader + "Connection: close \r\n\r\n");
                                // Non-script files go out as headers plus the file's raw bytes in
                                // one write.
                                byte[] unoB = unionB(Encoding.Default.GetBytes(fHeader), read_bytes(File2Exe));
                                sendBytes(unoB);
                            }
                        }
                        else
                        {
                            fHeader = (chefhead + fHeader + "Connection: close \r\n\r\n");
                            sendData(fHeader + mc.err404);
                        }
                    }
                }
                ns.Close();
                con.Close();
                connections--;
                Console.WriteLine("\nClient disconnected: {0} active connections", connections);
            }
            catch (Exception f)
            {
                // On failure the client is counted as gone and the stream closed; the exception
                // text is only written to the console.
                Console.WriteLine(f.ToString());
                if (ns != null)
                {
                    ns.Close();
                }
                connections--;
                Console.WriteLine("\nClient disconnected: {0} active connections", connections);
            }
        }
        /// <summary>
        /// Adds a "name:value" line to fHeader; with sost true it first replaces the value of every
        /// line whose name contains head and appends only if none did, e.g. "Server: SirVer 2 "
        /// becomes "Server:X"; every call in this class passes false, so headers are only appended.
        /// </summary>
        private void setHead(string head, string value, bool sost)
        {
            string[] strHeaders = Regex.Split(fHeader, "\r\n");
            bool nullm = true;
            if (sost)
            {
                foreach (string line in strHeaders)
                {
                    if (line.Contains(":"))
                    {
                        string[] vrb = line.Split(':');
                        if (vrb[0].Contains(head))
                        {
                            fHeader = fHeader.Replace(vrb[0] + ":" + vrb[1], vrb[0] + ":" + value);
                            nullm = false;
                        }
                    }
                }
            }
            if (nullm || !sost)
            {
                fHeader += head + ":" + value + "\r\n";
            }
        }
        /// <summary>
        /// Returns the text between the first and second ':' of the first request line whose name
        /// contains name (case-sensitive substring), leading space included; "Host: a:80" gives "
        /// a" and no match gives "".
        /// </summary>
        private string getHead(string name)
        {
            string[] strHeaders = Regex.Split(theheader, "\r\n");
            foreach (string line in strHeaders)
            {
                if (line.Contains(":"))
                {
                    string[] vrb = line.Split(':');
                    if (vrb[0].Contains(name))
                    {
                        return vrb[1];
                    }
                }
            }
            return "";
        }
        /// <summary>
        /// Returns the text between each c1 and the next c2, e.g. "a(b)c(d)" with "(" and ")" gives
        /// ["b","d"]; pieces after a c1 with no c2 stay null, and it returns null unless both
        /// delimiters occur.
        /// </summary>
        private string[] fromchar(string test, string c1, string c2)
        {
            string[] req = null;
            if (test.Contains(c1) && test.Contains(c2))
            {
                string[] spl = split(test, c1);
                req = new string[spl.Length - 1];
                int nowp = -1;
                foreach (string to in spl)
                {
                    if (to.Contains(c2) && nowp != -1)
                    {
                        string[] sp = split(to, c2);
                        req[nowp] = sp[0];
                    }
                    nowp++;
                }
            }
            return req;
        }
        private string[] split(string text, string sp)
        {
            return text.Split(new string[] { sp }, StringSplitOptions.None);
        }
        /// <summary>
        /// Returns every second piece of the text split on c, i.e. the text between pairs of c:
        /// "x\"ab\"y\"cd\"" gives ["ab","cd"].
        /// </summary>
        private string[] fromachar(string test, string c)
        {
            string[] spl = split(test, c);
            string[] req = new string[spl.Length / 2];
            bool add = false;
            int sc = 0;
            foreach (string to in spl)
            {
                if (add)
                {
                    req[sc] = to;
                    sc++;
                    add = false;
                }
                else
                {
                    add = true;
                }
            }
            return req;
        }
        /// <summary>
        /// Replaces each outermost [...] group with "[%?&amp;N|]", where N is a placeholder holding
        /// the group's inner text after its own nested groups were replaced first.
        /// </summary>
        private string storeBrackets(string ss)
        {
            string[] sps = ss.Split('[');
            int pass = 0;
            string code = "";
            bool first = false;
            foreach (string gf in sps)
            {
                if (first)
                {
                    // pass counts '[' minus ']' seen so far; it returns to 0 at the bracket that
                    // closes the group, e.g. "a[b[c]]" reaches 0 on the piece "c]]".
                    pass++;
                    if (gf.Contains("]"))
                    {
                        pass -= howMany(gf, "]");
                    }
                    code += "[" + gf;
                    if (pass == 0)
                    {
                        // Text after the last ']' belongs outside the group and is cut before the
                        // outer brackets are removed.
                        string optx = code.Split(']')[code.Split(']').Length - 1];
                        if (optx.Length > 0)
                        {
                            code = remlst(code, optx);
                        }
                        code = remfst(code, "[");
                        code = remlst(code, "]");
                        // Nested groups are stored first, so with numvirg starting at 0, "a[b[c]]"
                        // stores "c" as 1, then "b[%?&1|]" as 2, and becomes "a[%?&2|]".
                        ss = ss.Replace("[" + code + "]", "[%?&" + setVirg(storeBrackets(code)) + "|]");
                        code = "";
                    }
                }
                first = true;
            }
            return ss;
        }
        /// <summary>
        /// Same walk as storeBrackets for (...), leaving "(%?&amp;N|)" where each group stood, so
        /// commas and ';' inside no longer split arguments or statements.
        /// </summary>
        private string storeParentheses(string ss)
        {
            string[] sps = ss.Split('(');
            int pass = 0;
            string code = "";
            bool first = false;
            foreach (string gf in sps)
            {
                if (first)
                {
                    pass++;
                    if (gf.Contains(")"))
                    {
                        pass -= howMany(gf, ")");
                    }
                    code += "(" + gf;
                    if (pass == 0)
                    {
                        string optx = code.Split(')')[code.Split(')').Length - 1];
                        if (optx.Length > 0)
                        {
                            code = remlst(code, optx);
                        }
                        code = remfst(code, "(");
                        code = remlst(code, ")");
                        ss = ss.Replace("(" + code + ")", "(%?&" + setVirg(storeParentheses(code)) + "|)");
                        code = "";
                    }
                }
                first = true;
            }
            return ss;
        }
        /// <summary>
        /// Stores each outermost {...} body as a placeholder, then rewrites blocks into call
        /// arguments: "if(x){y}" becomes "if(x,%?&amp;N|);", and storeParentheses later makes it
        /// "if(%?&amp;M|);" with M holding "x,%?&amp;N|".
        /// </summary>
        private string storeBraces(string ss)
        {
            string[] sps = ss.Split('{');
            int pass = 0;
            string code = "";
            bool first = false;
            foreach (string gf in sps)
            {
                if (first)
                {
                    pass++;
                    if (gf.Contains("}"))
                    {
                        pass -= howMany(gf, "}");
                    }
                    code += "{" + gf;
                    if (pass == 0)
                    {
                        string optx = code.Split('}')[code.Split('}').Length - 1];
                        if (optx.Length > 0)
                        {
                            code = remlst(code, optx);
                        }
                        code = remfst(code, "{");
                        code = remlst(code, "}");
                        ss = ss.Replace("{" + code + "}", "{%?&" + setVirg(storeParentheses(storeBraces(code))) + "|}");
                        code = "";
                    }
                }
                first = true;
            }
            // These rewrites turn "if(c){a}else{b}" into "if(c,%?&N|,%?&K|);", a three-argument if
            // that function treats as if-else.
            ss = ss.Replace("){", ",");
            ss = ss.Replace("}else{", ",");
            ss = ss.Replace("else{", "else(");
            ss = ss.Replace("}", ");");
            return ss;
        }
        /// <summary>
        /// Sends any text before the first "&lt;?sir" as output, then for each later block strips
        /// comments, stores literals and groups as placeholders, removes all whitespace and runs
        /// the result; the text after each "?&gt;" is sent as output.
        /// </summary>
        private string readCode(string code)
        {
            lib.sirl = this;
            // An escaped quote inside script text becomes an apostrophe here, and sendData turns
            // the matching backslash-apostrophe back into a double quote offline.
            code = code.Replace("\\\"", "'");
            string[] secode = split(code, "<?sir");
            // Leading text that is only spaces and line breaks is neither sent nor triggers the
            // headers.
            if (secode[0].Replace(" ", "").Replace("\n", "").Replace("\r", "") != "")
            {
                if (!offline && !firstsendecho)
                {
                    fHeader += ("Connection: close \r\n\r\n");
                    sendData(chefhead + fHeader);
                }
                firstsendecho = true;
                sendData(secode[0]);
            }
            bool frst = false;
            if (secode == null) { }
            else
            {
                foreach (string cods in secode)
                {
                    if (frst && gogo)
                    {
                        string[] tsecode = split(cods, "?>");
                        string codes = tsecode[0];
                        // Doubling '%' keeps user text apart from the "%?&" placeholder marker and
                        // makes a modulo written as '%' match oper's "%%" operator: "7%3" becomes
                        // "7%%3", which gives 1.
                        codes = codes.Replace("%", "%%");
                        string[] codeh = fromchar(codes, "/*", "*/");
                        if (codeh != null)
                        {
                            foreach (string h in codeh)
                            {
                                codes = codes.Replace("/*" + h + "*/", "");
                            }
                        }
                        codeh = fromchar(codes, "//", "\n");
                        if (codeh != null)
                        {
                            foreach (string h in codeh)
                            {
                                codes = codes.Replace("//" + h + "\n", "\n");
                            }
                        }
                        // Literals are taken from the unmodified block and looked up with their
                        // '%' doubled, so they match the text after the step above.
                        string[] literals = fromachar(cods, "\"");
                        foreach (string literal in literals)
                        {
                            codes = codes.Replace("\"" + literal.Replace("%", "%%") + "\"", "%?&" + setVirg(literal) + salv);
                        }
                        // All whitespace goes only after literals are stored, which keeps spaces
                        // inside strings; it also means statements like "var x" become "varx", as
                        // read expects.
                        codes = codes.Replace(" ", "").Replace("\n", "").Replace("\r", "").Replace("\t", "");
                        // A bare gravity block gets empty parentheses, so after braces become
                        // arguments its body is the second argument, which is why function reads
                        // req[1] for it.
                        codes = codes.Replace("gravity", "gravity()");
                        // Brackets go first so index expressions are hidden before braces and
                        // parentheses are stored.
                        codes = storeBrackets(codes);
                        codes = storeBraces(codes);
                        codes = storeParentheses(codes);
                        read(codes);

                        // Trailing text of one character or less, such as a lone newline, is not
                        // sent.
                        if (tsecode[1].Length > 1)
                        {
                            if ((!firstsendecho) && (!offline))
                            {
                                firstsendecho = true;
                                fHeader = (chefhead + fHeader + "Connection: close \r\n\r\n");
                                sendData(fHeader);
                            }
                            sendData(tsecode[1]);
                        }

                    }
                    frst = true;
                    // After an error has cleared gogo the remaining blocks are skipped and "" is
                    // returned.
                    if (!gogo)
                    {
                        return "";
                    }
                }
            }
            return code;
        }
        /// <summary>
        /// Counts occurrences of interno by removing salv characters, replacing each interno with
        /// salv and counting the splits: ")" in "a)b))" gives 3.
        /// </summary>
        private int howMany(string test, string interno)
        {
            if (test.Contains(interno))
            {
                test = test.Replace(salv + "", "");
                test = test.Replace(interno, salv + "");
                return test.Split(salv).Length - 1;
            }
            return 0;
        }
        /// <summary>
        /// "ERX!" marks a value that is an error code rather than a result.
        /// </summary>
        private bool therr(string text)
        {
            return text.Contains("ERX!");
        }
        /// <summary>
        /// Turns "ERX!n;" into mc.errs[n], prefixes it with the number of the first source line
        /// containing the failing statement, sends it if fatal errors are shown, and stops the
        /// script by clearing gogo.
        /// </summary>
        private string gterr(string text)
        {
            try
            {
                // A thread that stopOver ends is no error in its page.
                if ((Thread.CurrentThread.ThreadState & ThreadState.AbortRequested) != 0) { return ""; }
                // E.g. "ERX!3;" gives the code "3"; a code that is not a valid index leaves the
                // message empty.
                string texterr = split(text, ("ERX!"))[1].Split(';')[0];
                string ok = "";
                try { ok = mc.errs[(int)toNumber(texterr)] ?? ""; } catch { }
                int noint = 1;
                // Inside an include the included file is searched instead of the page, since
                // nowistc comes from there.
                string source = areyounow == "" ? initcode : readFile(areyounow, false);
                foreach (string l in source.Split('\n'))
                {
                    // nowistc has no whitespace and holds placeholders, so only a source line
                    // containing that exact text matches; with no match the message has no line
                    // information.
                    if (l.Contains(nowistc))
                    {
                        ok = ("<br><br><b>On line " + noint + ": " + ok + "<br>" + nowistc + "</b><br><br>");
                        break;
                    }
                    noint++;
                }
                // With no mc, or with get_fatal_err set, the message is written to the output,
                // sending the headers first if they are still pending.
                if (mc == null || mc.get_fatal_err)
                {
                    if (!firstsendecho && !offline)
                    {
                        fHeader = (chefhead + fHeader + "Connection: close \r\n\r\n");
                        sendData(fHeader);
                        firstsendecho = true;
                    }
                    sendData(ok);
                }
                gogo = false;
                return ok;
            }
            catch
            {
                return "Errore nel codice non intercettato";
            }
        }
        /// <summary>
        /// Removes rem from the start of test: remfst("echo%?&amp;3|","echo") gives "%?&amp;3|"; if
        /// test does not start with rem it comes back unchanged, and if it is not longer than rem
        /// the result is "".
        /// </summary>
        private string remfst(string test, string rem)
        {
            string ret = "";
            char[] c = test.ToCharArray();
            char[] c2 = rem.ToCharArray();
            int nowrem = 0;
            if (c.Length > c2.Length)
            {
                foreach (char c1 in c)
                {
                    if (nowrem < c2.Length)
                    {
                        if (c1 == c2[nowrem]) { }
                        else
                        {
                            ret = test;
                            break;
                        }
                    }
                    else
                    {
                        ret += c1;
                    }
                    nowrem++;
                }
            }
            return ret;
        }
        /// <summary>
        /// Returns test with its last rem.Length characters removed, as tcunt counts from the
        /// length of test down to 1; e.g. remlst("b[c]]","]") gives "b[c]", and a rem longer than
        /// test gives "".
        /// </summary>
        private string remlst(string test, string rem)
        {
            string ret = "";
            char[] c = test.ToCharArray();
            char[] c2 = rem.ToCharArray();
            string ret2 = "";
            int nowrem = 0;
            foreach (char c1 in c)
            {
                nowrem++;
                int tcunt = (c.Length - nowrem + 1);
                if (tcunt <= c2.Length)
                {
                    if (tcunt != 0)
                    {
                        ret2 += c1;
                    }
                }
                else
                {
                    ret += c1;
                }
                if (tcunt == 0)
                {
                    if (ret2 == rem)
                    {
                        return ret;
                    }
                    else
                    {
                        return test;
                    }
                }
            }
            return ret;
        }
        /// <summary>
        /// Runs statements split on ';', recognised by their leading word; nested code is already
        /// hidden in placeholders, so every ';' here ends a statement. A "return" statement ends
        /// the loop and its value becomes read's result; otherwise the result is "".
        /// </summary>
        private string read(string code)
        {
            string[] tscd = code.Split(';');
            foreach (string tc in tscd)
            {
                // Checked before every statement, so stop, an error or a break-free return ends
                // the rest of the block.
                if (isgrav) { return ""; }
                if (!gogo)
                {
                    return "";
                }
                nowistc = tc;
                if (tc != "")
                {
                    bool bn = false;
                    // break only sets breakit and leaves this block; the loops in fun_while and
                    // fun_for see the flag after read returns.
                    if (tc == "break")
                    {
                        breakit = true;
                        return "";
                    }
                    if (tc == "stop")
                    {
                        isgrav = true;
                        return "";
                    }
                    char[] c = tc.ToCharArray();
                    // "returnx" evaluates x and hands the value back to the caller, which is how a
                    // stored function produces its result.
                    if (c[0] == 'r' && c[1] == 'e' && c[2] == 't' && c[3] == 'u' && c[4] == 'r' && c[5] == 'n')
                    {
                        return oper(remfst(tc, "return"));
                    }
                    if (c[0] == 'e' && c[1] == 'l' && c[2] == 's' && c[3] == 'e' && c[3] == '{' && uelese)
                    {
                        string toe = remfst(tc, "else{");
                        toe = remlst(toe, "}");
                        read(toe);
                        bn = true;
                    }
                    // An else runs only right after an if whose condition was false, and clears
                    // the flag so a second else does not run.
                    if (c[0] == 'e' && c[1] == 'l' && c[2] == 's' && c[3] == 'e' && uelese)
                    {
                        uelese = false;
                        string toe = remfst(tc, "else");
                        read(toe);
                        bn = true;
                    }
                    // "if(%?&M|)echox" splits at the first ')': the text after it is stored as a
                    // new placeholder, and the condition is the stored text behind M, so the first
                    // oper of tvals[0] only fetches it and fun_if evaluates it.
                    if (c[0] == 'i' && c[1] == 'f')
                    {
                        string con = remfst(tc, "if");
                        string[] tvals = con.Split(')');
                        // When nothing follows the first ')', as in the braces form "if(%?&M|)",
                        // the statement falls through to oper and reaches function("if").
                        if (tvals[1] != "")
                        {
                            tvals[1] = "%?&" + setVirg(con.Replace(tvals[0] + ")", "")) + "|";
                            tvals[0] = oper(remfst(tvals[0], "("));
                            // A true condition whose body contains stop sets isgrav here, so the
                            // stop also ends the block holding the if, not just the body.
                            if (oper(tvals[1]).Contains("stop") && oper(tvals[0]) == "1")
                            {
                                isgrav = true;
                                return "";
                            }
                            fun_if(tvals[0], tvals[1], null);
                            bn = true;
                        }
                    }
                    if (c[0] == 'e' && c[1] == 'c' && c[2] == 'h' && c[3] == 'o')
                    {
                        if ((!firstsendecho)
                            && (!offline))
                        {
                            fHeader = (chefhead + fHeader + "Connection: close \r\n\r\n");
                            sendData(fHeader);
                            firstsendecho = true;
                        }
                        string echo = oper(remfst(tc, "echo"));
                        if (therr(echo)) { gterr(echo); }
                        accret += echo;
                        numbint++;
                        // numbint is always at least 1 after the increment, so every echo is sent
                        // at once and accret never holds more than one value.
                        if (numbint >= 1)
                        {
                            numbint = 0;
                            sendData(accret);
                            accret = "";
                        }
                        bn = true;
                    }
                    // "varx=5" stores oper("5") under x; only the text between the first and
                    // second '=' is evaluated, so a comparison on the right survives only inside
                    // parentheses, which are already a placeholder.
                    if (c[0] == 'v' && c[1] == 'a' && c[2] == 'r')
                    {
                        string tvar = remfst(tc, "var");
                        string[] toa = tvar.Split('=');
                        string op = oper(toa[1]);
                        if (therr(op)) { gterr(op); }
                        // A value containing the "!|!" separator, such as a split or list result,
                        // is stored as a 1-based array by fun_ar instead.
                        if (op.Contains("!|!"))
                        {
                            fun_ar(toa[0], op);
                        }
                        else
                        {
                            setVar(toa[0], op);
                        }
                        bn = true;
                    }
                    // Plain assignments, including compound ones: "x+=1" splits into "x+" and "1",
                    // and setVar treats the trailing operator as add-to.
                    if (!bn && tc.Contains("="))
                    {
                        string[] sides = tc.Split('=');
                        if (tc.Contains("(") && tc.Contains(")"))
                        {
                            string[] inParens = fromchar(tc, "(", ")");
                            if (inParens[0] != null)
                            {
                                string vals = oper(sides[1]);
                                if (therr(vals)) { gterr(vals); }
                                setVar(sides[0], vals);
                            }
                        }
                        else if (sides.Length > 1)
                        {
                            setVar(sides[0], oper(sides[1]));
                        }
                    }
                    else if (!bn)
                    {
                        // Anything else, such as a call, is evaluated only for its side effects.
                        oper(tc);
                    }
                }
            }
            return "";
        }
        /// <summary>
        /// Evaluates an expression to a string: inner groups first, then by the first operator
        /// class present (concatenation, arithmetic, comparison) and otherwise as a placeholder,
        /// call, variable or number.
        /// </summary>
        public string oper(string test)
        {

            // "i++" and "i--" are run as "i=i+1" and "i=i-1" before the arithmetic branch below
            // also evaluates the text.
            if (!test.Contains(")") && !test.Contains("(") && !test.Contains("="))
            {
                if (test.Contains("++"))
                {
                    read(test.Replace("++", "") + "=" + test.Replace("++", "") + "+1");
                }
                if (test.Contains("--"))
                {
                    read(test.Replace("--", "") + "=" + test.Replace("--", "") + "-1");
                }
            }
            // Replaces a parenthesised group with its value when the text before the first '(' is
            // empty or ends in < > . = + or -; any other last character means that '(' starts a
            // call, so the loop stops and leaves the call for below.
            if (howMany(test, ")") > 0 && howMany(test, "(") > 0)//Funzioni
            {
                string[] seb = test.Split('(');
                int pass = 0;
                string code = "";
                bool first = false;
                bool ok = true;
                foreach (string gf in seb)
                {
                    if (first)
                    {
                        pass++;
                        pass -= howMany(gf, ")");
                        // pass returns to 0 at the ')' that closes the group; text after that ')'
                        // is cut off so only the group itself is replaced.
                        if (pass == 0)
                        {
                            string[] segments = gf.Split(')');
                            if (segments[segments.Length - 1] != "")
                            {
                                code = "(" + gf.Replace(segments[segments.Length - 1], "");
                            }
                            else
                            {
                                code = "(" + gf;
                            }
                            char[] Chars = code.ToCharArray();
                            if (Chars[0] == '(')
                            {
                                string ret = "";
                                int now = 0;
                                foreach (char c in Chars)
                                {
                                    if (now != 0 && now != Chars.Length - 1)
                                    {
                                        ret += c;
                                    }
                                    now++;
                                }
                                code = ret;
                                if (code != "")
                                {
                                    // The inner text is usually one placeholder, so the first oper
                                    // fetches its stored text and the second evaluates it: in
                                    // "2+(%?&N|)" with N holding "3+4", the group becomes "7" and
                                    // the sum gives 9.
                                    test = test.Replace("(" + code + ")", oper(oper(code)));
                                }
                            }
                        }
                        else
                        {
                            code = "(" + gf;
                        }
                    }
                    else
                    {
                        char[] sg = gf.ToCharArray();
                        if (sg.Length > 0)
                        {
                            char last = sg[sg.Length - 1];
                            if (last == '<' || last == '>' || last == '.' || last == '=' || last == '+' || last == '-')
                            {
                                ok = true;
                            }
                            else
                            {
                                ok = false;
                            }
                        }
                        else
                        {
                            ok = true;
                        }
                        if (!ok)
                        {
                            break;
                        }
                        first = true;
                    }
                }
            }
            string ret2 = "";
            string repval = test;

            // Text inside parentheses is ignored when choosing the branch, so operators within a
            // call's arguments do not make the call look like arithmetic or a comparison.
            string[] vr1s = fromchar(test, "(", ")");
            if (vr1s != null)
            {
                foreach (string vr1 in vr1s)
                {
                    if (vr1 != null && vr1 != "")
                    {
                        repval = repval.Replace(vr1, "");
                    }
                }
            }

            // '.' is checked before any other operator, so each piece is evaluated and joined:
            // "%?&1|.x" gives the literal followed by x's value, and "1.5" gives "15".
            if (repval.Contains("."))
            {
                try
                {
                    string[] pieces = test.Split('.');
                    foreach (string t in pieces)
                    {
                        ret2 += oper(t);
                    }
                    return ret2.Replace("\n", "").Replace("\r", "");
                }
                catch (Exception oop3)
                {
                    Console.WriteLine("\n" + oop3);
                    return gterr("ERX!1;");
                }
            }
            else if (repval.Contains("+") || repval.Contains("-") || repval.Contains("*") || repval.Contains("/") || repval.Contains("%%"))
            {
                try
                {
                    // Marks each operator with '^' and folds strictly left to right with no
                    // precedence: "1+2*3" splits into "1", "+2", "*3" and gives 9; a leading '-'
                    // starts from 0 because an empty piece reads as 0.
                    test = test.Replace("+", "^+");
                    test = test.Replace("-", "^-");
                    test = test.Replace("%%", "^%%");
                    test = test.Replace("*", "^*");
                    test = test.Replace("/", "^/");
                    double str = 0;
                    foreach (string t in test.Split('^'))
                    {
                        bool pk = false;
                        if (t.Contains("+")) { str += toNumber(oper(t.Replace("+", ""))); pk = true; }
                        if (t.Contains("-")) { str -= toNumber(oper(t.Replace("-", ""))); pk = true; }
                        if (t.Contains("*")) { str *= toNumber(oper(t.Replace("*", ""))); pk = true; }
                        if (t.Contains("/")) { str /= toNumber(oper(t.Replace("/", ""))); pk = true; }
                        if (t.Contains("%%")) { str %= toNumber(oper(t.Replace("%%", ""))); pk = true; }
                        // A piece without an operator resets the total, which is how the first
                        // operand starts the fold.
                        if (!pk) { str = toNumber(oper(t)); }
                    }
                    return str.ToString();
                }
                catch (Exception oop2)
                {
                    Console.WriteLine("\n" + oop2);
                    return gterr("ERX!2;");
                }
            }
            else if (repval.Contains("<") || repval.Contains(">") || repval.Contains(">=") || repval.Contains("<=") || repval.Contains("==") || repval.Contains("!="))
            {//Simple Expression
                try
                {
                    bool ok = false;
                    // When "<=" or ">=" is present only those are marked, otherwise <, >, == and
                    // != are; the parts are then left operand, operator and right operand.
                    if (test.Contains("<=") || test.Contains(">=")) { test = test.Replace("<=", "^<=^"); test = test.Replace(">=", "^>=^"); } else {
                        test = test.Replace("<", "^<^"); test = test.Replace(">", "^>^");
                        test = test.Replace("==", "^==^"); test = test.Replace("!=", "^!=^");
                    }
                    string left = oper(test.Split('^')[0]);
                    string rightCode = test.Split('^')[2];
                    string op = test.Split('^')[1];
                    string right = oper(rightCode);
                    // "==" and "!=" compare the evaluated strings, the ordering operators compare
                    // numbers; results are "1" or "0", matching the true and false variables.
                    if (op == "==" && left == right) { ok = true; }
                    double i = toNumber(left);
                    double j = toNumber(right);
                    if (op == "<" && i < j) { ok = true; }
                    if (op == ">" && i > j) { ok = true; }
                    if (op == "<=" && i <= j) { ok = true; }
                    if (op == ">=" && i >= j) { ok = true; }
                    if (op == "!=" && left != right) { ok = true; }
                    if (ok) { ret2 = "1"; } else { ret2 = "0"; }
                    return ret2;
                }
                catch (Exception oop)
                {
                    Console.WriteLine("\n" + oop);
                    return gterr("ERX!3;");
                }
            }
            else
            {
                char[] tss = test.ToCharArray();
                if (tss.Length > 3)
                {
                    // A placeholder "%?&N|" returns the stored text of N unevaluated, with the
                    // marker and salv removed to get the number.
                    if (tss[0] == '%' && tss[1] == '?' && tss[2] == '&')
                    {
                        try
                        {
                            string rvr = test.Replace("%?&", "").Replace(salv + "", "");
                            return getVirg(Convert.ToInt32(rvr));
                        }
                        catch (Exception oop1)
                        {
                            Console.WriteLine("\n" + oop1);
                            return gterr("ERX!4;");
                        }
                    }
                }
                // A fully wrapped "(...)" is unwrapped and evaluated twice, first to fetch a
                // placeholder's text and then to evaluate it.
                if (tss.Length > 1 && tss[0] == '(' && tss[tss.Length - 1] == ')')
                {
                    test = remfst(test, "(");
                    test = remlst(test, ")");
                    test = oper(oper(test));
                }
                else
                {
                    // A call: the name is the text before the first '(' and the arguments are up
                    // to the first ')', normally one placeholder whose text is split on ','; each
                    // argument reaches function as unevaluated text.
                    if (test.Contains("(") && test.Contains(")"))
                    {
                        try
                        {
                            // 0 = name; 1 = arg
                            string[] parts = test.Split('(');
                            string args = parts[1].Split(')')[0];
                            args = oper(args);
                            return function(parts[0], args.Split(','));
                        }
                        catch (Exception oop)
                        {
                            Console.WriteLine("\n" + oop);
                            return gterr("ERX!5;");
                        }
                    }
                    else
                    {
                        // Any other text is read as a variable; an undefined one gives "" because
                        // its file is missing.
                        try
                        {
                            ret2 = getVar(test);
                        }
                        catch (Exception oop)
                        {
                            Console.WriteLine("\n" + oop);
                            return gterr("ERX!6;");
                        }
                    }
                }

                // A name that starts with a digit and has no stored value is a number literal: "5"
                // looks up 5.var, finds nothing and returns "5".
                if (isNumb(test))
                {
                    if (ret2 == "") { ret2 = test; }
                }
                return (ret2.Replace("\n", "").Replace("\r", ""));
            }
        }
        /// <summary>
        /// Checks only the first character: "5abc" counts as a number, while "-5" and "" do not.
        /// </summary>
        private bool isNumb(string test)
        {
            bool ret = false;
            if (test != "")
            {
                char[] tss = test.ToCharArray();

                if (tss[0] == '0' || tss[0] == '1' || tss[0] == '2' || tss[0] == '3' || tss[0] == '4' || tss[0] == '5' || tss[0] == '6' || tss[0] == '7' || tss[0] == '8' || tss[0] == '9')
                {
                    ret = true;
                }
            }
            return ret;
        }
        /// <summary>
        /// Parses with the current culture; empty or non-numeric text counts as 0 instead of
        /// failing.
        /// </summary>
        private double toNumber(string num)
        {
            try
            {
                return Convert.ToDouble(num);
            }
            catch
            {
            }
            return 0;
        }
        /// <summary>
        /// A variable exists when its .var file does; for "a[%?&amp;3|]" the index is evaluated
        /// twice, e.g. to "2", and the file checked is a.2.var.
        /// </summary>
        private bool isVar(string name)
        {
            string indice = "";
            if (name.Contains("[") && name.Contains("]"))
            {
                indice = "." + oper(oper((name.Split('[')[1]).Split(']')[0])).Replace(" ", "");
                name = name.Replace("[" + name.Split('[')[1].Split(']')[0] + "]", "");
            }
            name = name.Replace(" ", "");
            if (fileExist("temp/" + numpool.ToString() + "/" + name + indice + ".var"))
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// A trailing + - * or / on the name makes this a compound assignment against the stored
        /// value, e.g. x holding "4" with "x+" and "1" stores "5"; any index is evaluated, then the
        /// value is URL-escaped and written to temp/&lt;numpool&gt;/name.index.var.
        /// </summary>
        private void setVar(string name, string val)
        {
            if (name.Contains("+"))//Sum
            {
                name = name.Replace("+", "");
                if (isNumb(val))
                {
                    int i = Convert.ToInt32(val) + Convert.ToInt32(getVar(name));
                    val = "" + i;
                }
                else
                {
                    // Non-numeric values join strings: "+" appends, and "-" removes every
                    // occurrence of the value from the stored text.
                    val = getVar(name) + val;
                }
            }
            if (name.Contains("-"))//Sub
            {
                name = name.Replace("-", "");
                if (isNumb(val))
                {
                    int i = Convert.ToInt32(getVar(name)) - Convert.ToInt32(val);
                    val = "" + i;
                }
                else
                {
                    val = getVar(name).Replace(val, "");
                }
            }
            if (name.Contains("*"))//mult
            {
                name = name.Replace("*", "");
                if (isNumb(val))
                {
                    // Multiply and divide act only on numeric values and use integers, so 7
                    // divided by 2 stores "3".
                    int i = Convert.ToInt32(val) * Convert.ToInt32(getVar(name));
                    val = "" + i;
                }
            }
            if (name.Contains("/"))//div
            {
                name = name.Replace("/", "");
                if (isNumb(val))
                {
                    int i = Convert.ToInt32(getVar(name)) / Convert.ToInt32(val);
                    val = "" + i;
                }
            }
            string indice = "";
            if (name.Contains("[") && name.Contains("]"))
            {
                indice = "." + oper(oper((name.Split('[')[1]).Split(']')[0])).Replace(" ", "");
                name = name.Replace("[" + name.Split('[')[1].Split(']')[0] + "]", "");
            }
            name = name.Replace(" ", "");
            // Escaping turns line breaks in the value into %0A, so the only raw newline in the
            // file is the one WriteLine adds.
            val = Uri.EscapeDataString(val);
            writeFile("temp/" + numpool.ToString() + "/" + name + indice + ".var", val, true);
        }
        /// <summary>
        /// Reads the variable's file, unescapes it and drops line breaks; an undefined variable
        /// gives "".
        /// </summary>
        private string getVar(string name)
        {
            string indice = "";
            if (name.Contains("[") && name.Contains("]"))
            {
                indice = "." + oper(oper((name.Split('[')[1]).Split(']')[0])).Replace(" ", "");
                name = name.Replace("[" + name.Split('[')[1].Split(']')[0] + "]", "");
            }
            name = name.Replace(" ", "");
            return Uri.UnescapeDataString(readFile("temp/" + numpool.ToString() + "/" + name + indice + ".var", true)).Replace("\n", "").Replace("\r", "");
        }
        /// <summary>
        /// Stores text under the next number in the current pool and returns that number for
        /// embedding as "%?&amp;N|"; the increment comes first, so numbering starts at 1.
        /// </summary>
        private int setVirg(string val)
        {
            numvirg++;
            val = Uri.EscapeDataString(val);
            writeFile("temp/" + numpool.ToString() + "/" + numvirg + ".vir", val, true);
            return numvirg;
        }
        /// <summary>
        /// Reads back placeholder N from the current pool directory, so it must be the pool it was
        /// stored in.
        /// </summary>
        private string getVirg(int num)
        {
            return Uri.UnescapeDataString(readFile("temp/" + numpool.ToString() + "/" + num + ".vir", true)).Replace("\n", "").Replace("\r", "");
        }
        /// <summary>
        /// Decodes form values: '+' becomes a space before percent-decoding, so "%2B" still ends up
        /// as a literal '+'.
        /// </summary>
        private string hx2tx(string text)
        {
            text = text.Replace("+", " ");
            text = Uri.UnescapeDataString(text);
            return text;
        }
        /// <summary>
        /// Dispatches a call by exact name to a built-in, then tries function definitions, enter,
        /// "name:method" plugins and finally functions stored in variables; built-ins that return
        /// nothing fall through the remaining checks and end with "".
        /// </summary>
        private string function(string fun, string[] req)
        {
            if (fun == "if")
            {
                // Three arguments come from "if(c){a}else{b}" after braces are rewritten; two come
                // from an if without else.
                if (req.Length == 3)//IF ELSE
                {
                    return fun_if(req[0], req[1], req[2]);
                }
                if (req.Length == 2)//IF
                {
                    return fun_if(req[0], req[1], null);
                }
            }
            // "while(c){b}" arrives as the condition text and the body's placeholder; both are
            // re-evaluated on every pass.
            if (fun == "while")//WHILE
            {
                if (req.Length >= 2)
                {
                    return fun_while(req[0], req[1]);
                }
            }
            if (fun == "for")//FOR
            {
                if (req.Length >= 2)
                {
                    return fun_for(req[0], req[1]);
                }
            }
            if (fun == "request")//REQUEST
            {
                if (req.Length >= 1)
                {
                    return fun_req(req[0]);
                }
            }
            if (fun == "import")//Import
            {
                if (req.Length >= 1)
                {
                    return fun_import(req[0]);
                }
            }
            if (fun == "include")//Include
            {
                if (req.Length >= 1)
                {
                    return fun_include(req[0]);
                }
            }
            if (fun == "ar")//AR
            {
                if (req.Length >= 2)
                {
                    return fun_ar(req[0], req[1]);
                }
            }
            if (fun == "post")//POST
            {
                if (req.Length >= 1)
                {
                    return fun_post(req[0]);
                }
            }
            if (fun == "cookie")//COOKIE
            {
                if (req.Length >= 1)
                {
                    return fun_cookie(req[0]);
                }
            }
            if (fun == "set_cookie")
            {
                if (req.Length >= 1)
                {
                    return fun_set_cookie(req);
                }
            }
            if (fun == "header_chef")
            {
                if (req.Length >= 1)
                {
                    return fun_header_chef(req[0]);
                }
            }
            if (fun == "header")
            {
                if (req.Length >= 2)
                {
                    setHead(oper(req[0]), oper(req[1]), false);
                    return "";
                }
            }
            if (fun == "over")
            {
                if (req.Length >= 1)
                {
                    return fun_over(req[0]);
                }
            }
            if (fun == "set_pool")
            {
                if (req.Length >= 1)
                {
                    return fun_setpool(req[0]);
                }
            }
            if (fun == "get_pool")
            {
                if (req.Length >= 0)
                {
                    return fun_getpool();
                }
            }
            if (fun == "receive")
            {
                if (req.Length >= 1)
                {
                    return fun_receive(req[0]);
                }
            }
            if (fun == "set_ses")
            {
                if (req.Length >= 2)
                {
                    return fun_setSes(req[0], req[1]);
                }
            }
            if (fun == "get_ses")
            {
                if (req.Length >= 1)
                {
                    return fun_getSes(req[0]);
                }
            }
            // Called with an argument it sets the session number; with an empty argument it passes
            // -1, which returns the current one.
            if (fun == "num_ses")
            {
                if (req.Length >= 1 && req[0] != "")
                {
                    return fun_numSes(Convert.ToInt32(req[0]));
                }
                else
                {
                    return fun_numSes(-1);
                }
            }
            if (fun == "reqIn" && req.Length == 1)
            {
                return fun_reqIn(req[0], null);
            }
            if (fun == "reqIn" && req.Length >= 2)
            {
                return fun_reqIn(req[0], req[1]);
            }
            if (fun == "msgBox")
            {
                if (req.Length >= 2)
                {
                    return fun_msgBox(req[0], req[1]);
                }
            }
            if (fun == "getChar")
            {
                return fun_getChar();
            }
            if (fun == "char")
            {
                if (req.Length >= 1)
                {
                    return fun_char(req[0]);
                }
            }
            if (fun == "clear")
            {
                fun_clear();
            }
            if (fun == "inText")
            {
                if (req.Length >= 1)
                {
                    fun_inText(req[0]);
                }
            }
            if (fun == "list")
            {
                if (req.Length >= 1)
                {
                    fun_list(req[0]);
                }
            }
            if (fun == "msgErr")
            {
                if (req.Length >= 1)
                {
                    fun_msgErr(req[0]);
                }
            }
            if (fun == "menu")
            {
                if (req.Length >= 1)
                {
                    fun_menu(req[0]);
                }
            }
            // The gravity body is the second argument because the first is empty, as set up in
            // readCode.
            if (fun == "gravity")
            {
                if (req.Length >= 2)
                {
                    fun_gravity(req[1]);
                }
            }
            if (fun == "else")
            {
                if (req.Length >= 1)
                {
                    fun_else(req[0]);
                }
            }
            if (fun == "gotoxy")
            {
                if (req.Length >= 2)
                {
                    fun_gotoxy(req[0], req[1]);
                }
            }
            if (fun == "update")
            {
                fun_update();
            }
            if (fun == "concol")
            {
                if (req.Length >= 2)
                {
                    fun_concol(req[0], req[1]);
                }
            }
            if (fun == "printf")
            {
                if (req.Length >= 1)
                {
                    fun_printf(req[0]);
                }
            }
            if (fun == "showConsole")
            {
                fun_showConsole();
            }
            if (fun == "hideConsole")
            {
                fun_hideConsole();
            }
            if (fun == "Beep")
            {
                if (req.Length >= 2)
                {
                    fun_Beep(req[0], req[1]);
                }
            }
            if (fun == "stopOver")
            {
                if (req.Length >= 1)
                {
                    fun_stopover(req[0]);
                }
            }
            if (fun == "sleep")
            {
                if (req.Length >= 1)
                {
                    fun_sleep(req[0]);
                }
            }
            char[] chars = fun.ToCharArray();
            // "functionadd(a,b){returna+b;}" arrives with the name "functionadd" and arguments
            // "a", "b" and the body placeholder; the last argument is the body and the others
            // become the parameter list "a,b".
            if (chars.Length > 7 && req.Length >= 2)
            {
                if (chars[0] == 'f' && chars[1] == 'u' && chars[2] == 'n' && chars[3] == 'c'
                    && chars[4] == 't' && chars[5] == 'i' && chars[6] == 'o' && chars[7] == 'n')
                {
                    return fun_function(remfst(fun, "function"), string.Join(",", req.Take(req.Length - 1)), req[req.Length - 1]);
                }
            }
            if (chars.Length > 4 && req.Length >= 2)
            {
                if (chars[0] == 'e' && chars[1] == 'n' && chars[2] == 't' && chars[3] == 'e'
                    && chars[4] == 'r')
                {
                    return fun_enter(remfst(fun, "enter"), req[1]);
                }
            }

            // "name:method(...)" where name is a variable calls a string helper or a plugin;
            // otherwise only math: and time: are handled.
            if (fun.Contains(":"))//Plugin
            {
                string[] parts = fun.Split(':');//parts[0] è il nome del parametro
                if (isVar(parts[0]))
                {
                    if (parts[1] == "replace")
                    {
                        return funp_replace(parts[0], req[0], req[1]);
                    }
                    if (parts[1] == "split")
                    {
                        return funp_split(parts[0], req[0]);
                    }
                    if (parts[1] == "getpool")
                    {
                        return funp_getpool(parts[0], req[0]);
                    }
                    if (parts[1] == "setpool")
                    {
                        return funp_setpool(parts[0], req[0], req[1]);
                    }
                    if (parts[1] == "2")
                    {
                        return lib.maths("2", parts);
                    }
                    if (parts[1] == "sqrt")
                    {
                        return lib.maths("sqrt", parts);
                    }
                    // "file:op(...)" reaches files only after import(file) has set the variable
                    // file to "file".
                    if (parts[0] == "file" && getVar("file") == "file")
                    {
                        return files(parts[1], req);
                    }
                    try
                    {
                        int cf = 0;

                        // Unlike built-ins, plugin arguments are evaluated before the call.
                        foreach (string gg in req)
                        {
                            req[cf] = oper(gg);
                            cf++;
                        }

                        // The plugin library is lib/<value of the variable>.dll; the first type it
                        // defines is created and its MainSir called with the full call name, the
                        // arguments, the pool number and the current file path.
                        String dll = "lib/" + getVar(parts[0]) + ".dll";
                        Assembly g = Assembly.LoadFrom(dll);
                        Type t = g.GetTypes()[0];

                        object ob = Activator.CreateInstance(t);

                        object[] args = new object[] { fun, req, numpool, filepos };

                        object so = t.InvokeMember("MainSir", BindingFlags.InvokeMethod, null, ob, args);
                        string sn = so.ToString();
                        string result;
                        // A result containing "|!!" is split: the text before it is the return
                        // value and the rest is run as script code first.
                        if (sn.Contains("|!!"))
                        {
                            string[] extrcode = split(sn, "|!!");
                            string LsCode = sn.Replace(extrcode[0] + "|!!", "");
                            readCode("<?sir" + LsCode + "?>");
                            result = extrcode[0];
                        }
                        else
                        {
                            result = so.ToString();
                        }
                        return result;
                    }
                    catch (Exception e)
                    {
                        // A failing plugin is only logged, and the call then yields "".
                        Console.WriteLine("\n{0} Exception caught.\n", e);
                    }
                }
                else
                {
                    if (parts[0] == "math")
                    {
                        return lib.maths(parts[1], req);
                    }
                    if (parts[0] == "time")
                    {
                        return lib.time(parts[1], req);
                    }
                }
            }
            else
            {
                // Calls a function stored by fun_function: each parameter is set with a generated
                // var statement, e.g. add(1,2) with "a,b!|!%?&N|" runs "vara=1;varb=2;" and then
                // the body, and its return value becomes the result.
                if (isVar(fun))
                {
                    try
                    {
                        string ars = getVar(fun);
                        string[] def = split(ars, "!" + salv + "!");
                        string eva = "";
                        int nows = 0;
                        if (def[0].Contains(","))
                        {
                            foreach (string sd in def[0].Split(','))
                            {
                                // Parameters are ordinary variables in the current pool, so they
                                // overwrite any variable of the same name, and each argument text
                                // is evaluated by the generated statement.
                                eva += "var " + sd + "=" + req[nows] + ";";
                                nows++;
                            }
                        }
                        else
                            if (def[0] != "")
                            {
                                eva += "var " + def[0] + "=" + req[0] + ";";
                            }
                        return read(eva + oper(def[1]));
                    }
                    catch
                    {
                        return gterr("ERX!5;");
                    }
                }
            }
            return "";
        }
        /// <summary>
        /// Evaluates the condition and runs the matching body, whose text is fetched from its
        /// placeholder by oper; uelese records a false condition so a following else statement
        /// runs.
        /// </summary>
        private string fun_if(string con, string al, string el)
        {
            if (oper(con) == "1")
            {
                string op = oper(al);
                read(op);
                uelese = false;
            }
            else
            {
                uelese = true;
                if (el != null)
                {
                    string op = oper(el);
                    read(op);
                }
            }
            return "";
        }
        /// <summary>
        /// Loops while the condition evaluates to "1" and no break has run, fetching the body text
        /// and running it on each pass.
        /// </summary>
        private string fun_while(string con, string qui)
        {
            breakit = false;
            string op = oper(con);
            bool test = (op == "1");
            while (test && !breakit)
            {
                op = oper(qui);
                read(op);
                op = oper(con);
                test = (op == "1");
            }
            return "";
        }
        /// <summary>
        /// Looks up name=value pairs in the query string; values are returned as sent, without URL
        /// decoding, and a missing name gives "".
        /// </summary>
        private string fun_req(string val)
        {
            val = oper(val);
            if (url_req.Contains("="))
            {
                if (url_req.Contains("&"))
                {
                    foreach (string ss in url_req.Split('&'))
                    {
                        if (ss.Split('=')[0] == val)
                        {
                            return ss.Split('=')[1];
                        }
                    }
                }
                if (url_req.Split('=')[0] == val)
                {
                    return url_req.Split('=')[1];
                }
            }
            return "";
        }
        /// <summary>
        /// Stores the parameter list and body as one value separated by "!|!", which function
        /// splits when the name is called.
        /// </summary>
        private string fun_function(string name, string opz, string al)
        {
            setVar(name, opz + "!" + salv + "!" + al);
            return "";
        }
        /// <summary>
        /// import(file) enables the file: calls; any other value is stored as the variable import
        /// and "import:import()" is run, which loads lib/&lt;value&gt;.dll through the plugin path.
        /// </summary>
        private string fun_import(string imp)
        {
            if (imp == "file")
            {
                setVar("file", "file");
                return "";
            }
            setVar("import", imp);
            read("import:import();");
            return "";
        }
        /// <summary>
        /// Runs another file from the directory of the requested page, not of the current include;
        /// areyounow points error lookups at that file and is restored afterwards.
        /// </summary>
        private string fun_include(string imp)
        {
            filedir = filepos.Substring(0, filepos.LastIndexOf('/') + 1);
            string prea = areyounow;
            areyounow = filedir + imp;
            string rets = readFile(areyounow, false);
            readCode(rets);
            areyounow = prea;
            return "";
        }
        /// <summary>
        /// Returns the variable's text with every occurrence of the first evaluated argument
        /// replaced by the second; the variable itself is not changed.
        /// </summary>
        private string funp_replace(string tvar, string rep, string torep)
        {
            return getVar(tvar).Replace(oper(rep), oper(torep));
        }
        /// <summary>
        /// Splits the variable's text and joins the pieces with "!|!" after each, so assigning the
        /// result with var creates an array.
        /// </summary>
        private string funp_split(string tvar, string tosp)
        {
            tosp = oper(tosp);
            tvar = getVar(tvar);
            string[] spll = split(tvar, tosp);
            string ret = "";
            foreach (string toy in spll)
            {
                ret += toy + "!|!";
            }
            return ret;
        }
        /// <summary>
        /// Stores the pieces as name[1], name[2], and so on; the last piece is skipped since lists
        /// end with the separator, so "a!|!b!|!" gives two elements and a length of 2.
        /// </summary>
        private string fun_ar(string name, string value)
        {
            int l = 1;
            string[] dd = split(value, "!|!");
            foreach (string lor in dd)
            {
                if (l == dd.Length) { break; }
                setVar(name + "[" + l + "]", lor);
                l++;
            }
            // Sets the variable lenght to its own name, so the index in name[lenght] evaluates to
            // "lenght" and the count lands in name.lenght.var, readable by scripts as a[lenght].
            readCode("<?sirvar lenght = \"lenght\"?>");
            setVar(name + "[lenght]", "" + (l - 1));
            return "";
        }
        /// <summary>
        /// Looks for name=value pairs in the body after the first blank line of the request, with
        /// spaces removed from the whole request first, and form-decodes the value.
        /// </summary>
        private string fun_post(string name)
        {
            name = oper(name);
            string test = theheader.Replace(" ", "");
            if (test.Contains("\r\n\r\n"))
            {
                string test2 = split(test, "\r\n\r\n")[1];
                if (test2.Contains("&"))
                {
                    foreach (string re in test2.Split('&'))
                    {
                        if (re.Split('=')[0] == name)
                        {
                            return hx2tx(re.Split('=')[1]);
                        }
                    }
                }
                else
                {
                    if (test2.Split('=')[0] == name)
                    {
                        return hx2tx(test2.Split('=')[1]);
                    }
                }
            }
            return "";
        }
        /// <summary>
        /// Reads a value from the request's Cookie header, where pairs are split on ';', and
        /// form-decodes it; a missing name gives "".
        /// </summary>
        private string fun_cookie(string name)
        {
            name = oper(name);
            string test = getHead("Cookie").Replace(" ", "");
            if (test.Contains(";"))
            {
                foreach (string re in test.Split(';'))
                {
                    if (re.Split('=')[0] == name)
                    {
                        return hx2tx(re.Split('=')[1]);
                    }
                }
            }
            else
            {
                if (test.Split('=')[0] == name)
                {
                    return hx2tx(test.Split('=')[1]);
                }
            }
            return "";
        }
        private string fun_set_cookie(string[] req)
        {
            // The value is URL-escaped, so cookie returns it decoded on the next request.
            setHead("Set-Cookie", oper(req[0]) + "=" + Uri.EscapeDataString(oper(req[1])), false);
            return "";
        }
        private string fun_header_chef(string hc)
        {
            chefhead = "HTTP/1.0 " + oper(hc) + " \r\n";
            return "";
        }
        /// <summary>
        /// Starts a thread that runs the evaluated code as statements on this same instance,
        /// sharing its variables and flags, and returns the slot number for stopOver.
        /// </summary>
        private string fun_over(string fun)
        {
            try
            {
                int big = nthr;
                nthr++;
                if (nthr >= thr.Length)
                {
                    nthr = 0;
                }
                thr[big] = new Thread(on_thread);
                thr[big].Start(oper(fun));
                return "" + big;
            }
            catch
            {
            }
            return "";
        }
        private void on_thread(object code)
        {
            try
            {
                read((string)code);
            }
            catch (Exception f)
            {
                Console.WriteLine(f.ToString());
            }
        }
        /// <summary>
        /// Aborts the thread in the given slot and waits for it to end; any failure is ignored.
        /// </summary>
        private void fun_stopover(string num)
        {
            try
            {
                int big = Convert.ToInt32(oper(num));
                thr[big].Abort();
                thr[big].Join();
            }
            catch
            {
            }
        }
        /// <summary>
        /// Switches to another pool just for one read and restores numpool afterwards.
        /// </summary>
        private string funp_getpool(string var, string pool)
        {
            int now = numpool;
            numpool = Convert.ToInt32(pool);
            string ret = getVar(var);
            numpool = now;
            return ret;
        }
        /// <summary>
        /// Switches to another pool just for one write and restores numpool afterwards.
        /// </summary>
        private string funp_setpool(string var, string val, string pool)
        {
            int now = numpool;
            numpool = Convert.ToInt32(pool);
            setVar(var, val);
            numpool = now;
            return "";
        }
        private string fun_setpool(string pl)
        {
            numpool = Convert.ToInt32(pl);
            return "";
        }
        private string fun_getpool()
        {
            return numpool.ToString();
        }
        /// <summary>
        /// Stores the second argument as given under the name taken from the call.
        /// </summary>
        private string fun_enter(string nam, string val)
        {
            setVar(nam, val);
            return "";
        }
        /// <summary>
        /// Reads once more from the client stream into a buffer of the requested size and returns
        /// what arrived, with zero bytes removed.
        /// </summary>
        private string fun_receive(string num)
        {
            byte[] buffer = new byte[Convert.ToInt32(oper(num))];
            int got = ns.Read(buffer, 0, buffer.Length);
            return Encoding.Default.GetString(buffer, 0, got).Replace("\0", "");
        }
        private string fun_numSes(int ses)
        {
            if (ses != -1)
            {
                sesnum = ses;
            }
            else
            {
                return sesnum.ToString();
            }
            return "";
        }
        /// <summary>
        /// Neither argument is passed through oper, so both the file name and the value are the raw
        /// argument text.
        /// </summary>
        private string fun_setSes(string var, string val)
        {
            writeFile("temp/ses/" + sesnum + "/" + var + ".var", Uri.EscapeDataString(val), true);
            return "";
        }
        private string fun_getSes(string var)
        {
            return Uri.UnescapeDataString(readFile("temp/ses/" + sesnum + "/" + var + ".var", true)).Replace("\n", "").Replace("\r", "");
        }
        private void fun_clear()
        {
            javascript = "";
            refScript();
        }
        private void fun_inText(string it)
        {
            sc.input = oper(it);
        }
        private void fun_list(string req)
        {
            sc.list = oper(req);
        }
        /// <summary>
        /// Shows a prompt with optional choices, spins until sc.reqing becomes false, then restores
        /// the previous prompt, clears the list and returns sc.ret.
        /// </summary>
        private string fun_reqIn(string req, string opt)
        {
            sc.reqing = true;
            string prea = sc.input;
            fun_inText(req);
            if (opt != null)
            {
                fun_list(opt);
            }
            do { } while (sc.reqing);
            sc.input = prea;
            fun_list("");
            return sc.ret;
        }
        /// <summary>
        /// Sets the text before the kind, so the text is already in place when the kind switches to
        /// "err"; it does not wait.
        /// </summary>
        private void fun_msgErr(string err)
        {
            sc.msgbox[1] = oper(err);
            sc.msgbox[0] = "err";
        }
        /// <summary>
        /// Waits while the box kind stays "msg" or "msgl" and returns the kind that replaced it.
        /// </summary>
        private string fun_msgBox(string msg, string tit)
        {
            sc.msgbox[1] = oper(msg);
            sc.msgbox[2] = oper(tit);
            sc.msgbox[0] = "msg";
            do { } while (sc.msgbox[0] == "msg" || sc.msgbox[0] == "msgl");
            return sc.msgbox[0];
        }
        private void fun_menu(string it)
        {
            sc.menu = oper(it);
        }
        /// <summary>
        /// "for(i=0;i&lt;3;i++){b}" arrives as "i=0;i&lt;3;i++" and the body placeholder: the first
        /// part runs once, the second is tested before each pass, and the third is evaluated after
        /// it, which runs "i=i+1".
        /// </summary>
        private string fun_for(string pr, string ist)
        {
            breakit = false;
            string[] ss = pr.Split(';');
            read(ss[0]);
            while (oper(ss[1]) == "1" && !breakit)
            {
                read(oper(ist));
                oper(ss[2]);
            }
            return "";
        }
        /// <summary>
        /// Clears isgrav before and after the body, so a stop inside it ends only the body, not the
        /// code around it.
        /// </summary>
        private void fun_gravity(string ex)
        {
            isgrav = false;
            read(oper(ex));
            isgrav = false;
        }
        /// <summary>
        /// Runs the argument text as statements without evaluating it first.
        /// </summary>
        private void fun_else(string cond)
        {
            uelese = false;
            read(cond);
        }
        /// <summary>
        /// Only the upper bounds are clamped, to the last column 54 and row 34.
        /// </summary>
        private void fun_gotoxy(string X, string Y)
        {
            curX = Convert.ToInt32(oper(X));
            curY = Convert.ToInt32(oper(Y));
            if (curX > 54)
            {
                curX = 54;
            }
            if (curY > 34)
            {
                curY = 34;
            }
        }

        /// <summary>
        /// The first argument is the text colour and the second the background, both kept as
        /// character codes.
        /// </summary>
        private void fun_concol(string testo, string sfondo)
        {
            sfondon = (char)Convert.ToInt32(oper(sfondo));
            colorn = (char)Convert.ToInt32(oper(testo));
        }

        /// <summary>
        /// Writes characters at the cursor and moves right; the two-character sequence backslash-n
        /// moves to column 0 of the next row. At the last column the clamp holds the cursor, so a
        /// 60-character row writes columns 0 to 54 and the last six characters overwrite column 54.
        /// </summary>
        private void fun_printf(string text)
        {
            string nowtext = oper(text).Replace("\\n", "\n");
            foreach (char ch in nowtext.ToCharArray())
            {
                if (ch == '\n')
                {
                    fun_gotoxy("0", (curY + 1) + "");
                }
                else
                {
                    caras[curX, curY] = ch;
                    colors[curX, curY] = colorn;
                    sfondos[curX, curY] = sfondon;
                    fun_gotoxy((curX + 1) + "", curY + "");
                    nowch = ch;
                }
            }
        }

        private void fun_update()
        {
            updatec = true;
        }

        private void fun_showConsole()
        {
            sc.showConsole = true;
            fun_update();
        }

        private void fun_hideConsole()
        {
            sc.closeConsole = true;
        }

        /// <summary>
        /// Clears the key, then checks every 10 ms until one is set and returns its code as a
        /// number, e.g. 'A' gives "65".
        /// </summary>
        private string fun_getChar()
        {
            digkey = '\0';
            while (digkey == '\0')
            {
                Thread.Sleep(10);
            }
            return ((int)digkey).ToString();
        }

        /// <summary>
        /// Inverse of getChar: "65" gives "A".
        /// </summary>
        private string fun_char(string c)
        {
            return ((char)Convert.ToInt32(oper(c))).ToString();
        }

        /// <summary>
        /// Both arguments are converted as raw text, without oper, so they must be numeric
        /// literals.
        /// </summary>
        private void fun_Beep(string frequency, string duration)
        {
            sc.beep(Convert.ToInt32(frequency), Convert.ToInt32(duration));
        }

        /// <summary>
        /// Pauses the running thread for the given number of milliseconds.
        /// </summary>
        private void fun_sleep(string time)
        {
            Thread.Sleep(Convert.ToInt32(oper(time)));
        }
    }
}
