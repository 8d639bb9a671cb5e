using System;
using System.IO;
using System.Windows.Forms;

namespace SirCli
{
	public static class Program
	{
		/// <summary>
		/// With no argument serves forever from the current folder; with the path of a script file
		/// runs that script offline in a Script window.
		/// </summary>
		[STAThread]
		public static void Main(string[] args)
		{
			if(args.Length==0) {
				new Server();
				return;
			}
			Sir sir=new Sir();
			sir.code=File.ReadAllText(args[0]);
			Application.Run(new Script(sir));
		}
	}
}
