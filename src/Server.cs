/*
 * Runs a TCP server whose constructor never returns. It first reads settings from set.ini and
 * error texts from err.ini, then writes memip to files/mem.ini and listens on the configured port.
 * Each pending connection gets a new Sir object holding the listener, a session number from pool
 * and a reference back to this server, and that object is queued on the thread pool. loadsett must
 * run before the listener is built because it can change port.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Windows.Forms;
using System.Threading;

namespace SirCli {
	public class Server {
		public int numpool;
		public int port = 9050;
		public int byteload = 1024*10;
		public int passto_pack = 1;
		public bool get_fatal_err = false;
		private TcpListener listener;
		public string[] forimage = {"jpg","jpeg","bmp","png","ico"};
		public string[] forhtml = {"html","htm","sir","htmlx"};
		public string[] errs;
		public string err404 = "<h1>Errore 404</h1>File non trovato!";
		public string memip = "127.0.0.1";
		public bool isunicsvr = false;
		public string myip = "127.0.0.1";
		public string chefip = "127.0.0.1";
		public int chefport = 9052;
		public bool isdistr = true;
		public int pool = 100;
		public Server(){
			loadsett();
			loaderr();
			StreamWriter mem = new StreamWriter("files/mem.ini");
			mem.WriteLine(memip);
			mem.Close();
			listener = new TcpListener(port);
			
			
			listener.Start();
			Console.WriteLine("Waiting for clients...");
			while(true){
				// Polls Pending every millisecond instead of calling Accept, so the worker, not
				// this loop, takes the connection.
				while(!listener.Pending()){
					Thread.Sleep(1);
				}
				Sir s = new Sir();
				s.threadListener = listener;
				// Both numbers get the current counter, so the first client is session 100, the
				// next 101.
				s.numpool = s.sesnum = pool;
				s.mc = this;
				pool++;
				
				ThreadPool.QueueUserWorkItem(new WaitCallback(s.HandleConnection));
				// The worker lets go of the listener once it holds the connection; until then the
				// connection is still pending and must not be handed to another worker.
				while(s.threadListener!=null){
					Thread.Sleep(1);
				}
			}
		}
		void loaderr(){
			try {
				byte[] bytes = File.ReadAllBytes("err.ini");
				
				string s = System.Text.Encoding.ASCII.GetString(bytes);
				// Dropping \r makes both line endings work; errs[i] matches line i, and a line
				// without '=' leaves null there.
				string[] cfg = s.Replace("\r", "").Split('\n');
				errs = new string[cfg.Length];
				int i = 0;
				foreach(string str in cfg){
					// Only the text between the first and second '=' is kept, so "a=b=c" yields
					// "b".
					string[] setts = str.Split('=');
					if(setts.Length>1){
						errs[i] = setts[1];
					}
					i++;
				}
			} catch {}
		}
		void loadsett(){
			try {
					byte[] bytes = File.ReadAllBytes("set.ini");
					
					string s = System.Text.Encoding.ASCII.GetString(bytes);
					string[] cfg = s.Replace("\r", "").Split('\n');
					bool chef = false;
					foreach(string str in cfg){
						// A bad number such as port=abc skips only that line, keeping the default.
						try {
							string[] setts = str.Split('=');
							if(setts.Length>1){
								string sett = setts[0];
								string v = setts[1];
								if(sett=="image_format"){
									forimage = v.Split(',');
								}
								if(sett=="html_format"){
									forhtml = v.Split(',');
								}
								if(sett=="err404"){
									err404 = v;
								}
								if(sett=="get_fatal_err"){
									if(v=="true"){
										get_fatal_err = true;
									}
								}
								if(sett=="passto_pack"){
									// Zero or negative values keep the default of 1.
									if(Convert.ToInt32(v)>0)
									passto_pack = Convert.ToInt32(v);
								}
								if(sett=="port"){
									port = Convert.ToInt32(v);
								}
								if(sett=="myip"){
									myip = v;
								}
								if(sett=="mem_ip"){
									memip = v;
								}
								if(sett=="chef_port"){
									chefport = Convert.ToInt32(v);
								}
								// Any value, even "false", turns this on.
								if(sett=="is_unic"){
									isunicsvr = true;
								}
								if(sett=="chef_ip"){
									chefip = v;
									isdistr = true;
									chef = true;
								}
							}
						} catch {}
					}
					// The server is announced to the chef once the whole file is read, so that
					// chef_port and myip are the configured ones whatever their order.
					if(chef){
						// A failed connect throws to the outer catch, which ends loadsett
						// silently.
						TcpClient client = new TcpClient();
						client.Connect(chefip, chefport);
						NetworkStream ns = client.GetStream();
						byte[] send = System.Text.Encoding.Default.GetBytes("0|"+myip);
						ns.Write(send, 0, send.Length);
						ns.Close();
					}
				} catch {}
		}
		
	}
}
