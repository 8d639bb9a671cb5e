// Stand-in for the memory server that the machines of a SirCli cluster share: it keeps the
// files and variables that pages touch in its own files/ folder, on 127.0.0.1 port 9051, and
// serves the messages that Sir.files() sends. Start it first, from the same folder as the server.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace MemServer {
	public static class Program {
		public static void Main(string[] args){
			TcpListener listener = new TcpListener(IPAddress.Loopback, 9051);
			listener.Start();
			Console.WriteLine("Memory server on 127.0.0.1:9051");
			while(true){
				// One connection at a time, in the order they come, so that a write is done
				// before the read that follows it. One that sends nothing for 2 seconds (its
				// client stopped halfway) is given up, and the next is served.
				TcpClient client = listener.AcceptTcpClient();
				client.ReceiveTimeout = 2000;
				try {
					serve(client.GetStream());
				} catch(Exception e) {
					Console.WriteLine(e.Message);
				}
				client.Close();
			}
		}
		/// <summary>
		/// A message is fun|path:limitpath, and write|path:limitpath|data for a write, whose
		/// client closes without waiting; the others wait for the answer until this closes.
		/// </summary>
		static void serve(NetworkStream ns){
			MemoryStream msg = new MemoryStream();
			byte[] buffer = new byte[1024];
			int b = ns.Read(buffer, 0, buffer.Length);
			// A write is read to its end; the others are one short message.
			bool write = Encoding.Default.GetString(buffer, 0, b).StartsWith("write|");
			while(b > 0){
				msg.Write(buffer, 0, b);
				if(!write && !ns.DataAvailable){
					break;
				}
				b = ns.Read(buffer, 0, buffer.Length);
			}
			byte[] data = msg.ToArray();
			int fend = Array.IndexOf(data, (byte)'|');
			if(fend < 0){
				return;
			}
			string fun = Encoding.Default.GetString(data, 0, fend);
			int pend = fun == "write" ? Array.IndexOf(data, (byte)'|', fend + 1) : data.Length;
			string path = Encoding.Default.GetString(data, fend + 1, pend - fend - 1);
			path = "files/" + path.Substring(0, path.LastIndexOf(':'));
			byte[] answer = new byte[0];
			if(fun == "write"){
				Directory.CreateDirectory(Path.GetDirectoryName(path));
				File.WriteAllBytes(path, data.Skip(pend + 1).ToArray());
			}
			if((fun == "read" || fun == "read_bytes") && File.Exists(path)){
				answer = File.ReadAllBytes(path);
			}
			if(fun == "exist_file"){
				answer = Encoding.Default.GetBytes(File.Exists(path) ? "1" : "0");
			}
			if(fun == "exist_dir"){
				answer = Encoding.Default.GetBytes(Directory.Exists(path) ? "1" : "0");
			}
			if(fun == "create_dir"){
				Directory.CreateDirectory(path);
				answer = Encoding.Default.GetBytes("1");
			}
			if(fun == "list" && Directory.Exists(path)){
				string names = "";
				foreach(FileInfo fi in new DirectoryInfo(path).GetFiles("*")){
					names += fi.Name + "!|!";
				}
				answer = Encoding.Default.GetBytes(names);
			}
			if(fun == "delete_file" && File.Exists(path)){
				File.Delete(path);
			}
			if(fun == "delete_dir" && Directory.Exists(path)){
				Directory.Delete(path, true);
			}
			ns.Write(answer, 0, answer.Length);
		}
	}
}
