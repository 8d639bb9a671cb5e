/*
 * Runs a script on its own thread and shows what that thread leaves in the public fields. A 50 ms
 * timer compares each field with the copy it last showed and rebuilds a control only when the
 * field has changed. The OK button, Enter in the combo box and menu clicks all pass text back
 * through answer.
 */
using System;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace SirCli
{
	/// <summary>
	/// The window in which Sir.scripting() runs a script offline. The script thread sets the
	/// public fields; a timer on the UI thread carries them to and from the controls.
	/// </summary>
	public class Script:Form
	{
		public string res="";
		public string input="";
		public string list="";
		public volatile bool reqing=false;
		public string ret="";
		public string menu="";
		public string[] msgbox=new string[3];
		public bool showConsole=false;
		public bool closeConsole=false;
		private Sir sir;
		private SirConsole console;
		private string shownRes;
		private string shownList="";
		private string shownMenu="";
		private System.Windows.Forms.Timer timer1;
		private MenuStrip menuStrip1;
		private TextBox textBox1;
		private Panel panel1;
		private Label label1;
		private ComboBox comboBox1;
		private Button button1;
		public Script(Sir s)
		{
			sir=s;
			sir.sc=this;
			InitializeComponent();
		}
		public void beep(int frequency,int duration)
		{
			Console.Beep(frequency,duration);
		}
		private void Script_Load(object sender,EventArgs e)
		{
			// The script waits in loops inside reqIn, msgBox and getChar, so it runs off the UI
			// thread.
			Thread run=new Thread(sir.scripting);
			// A background thread does not keep the process alive after the window closes.
			run.IsBackground=true;
			run.Start();
			timer1.Start();
		}
		private void Script_FormClosed(object sender,FormClosedEventArgs e)
		{
			sir.exiting();
			// SirConsole's drawing threads go on while the console is open.
			Environment.Exit(0);
		}
		/// <summary>
		/// Answers a waiting reqIn; outside reqIn it does nothing.
		/// </summary>
		private void answer(string text)
		{
			// ret is written before reqing is cleared, so the script, which is released when
			// reqing turns false, reads the new answer.
			if(reqing) {
				ret=text;
				reqing=false;
			}
		}
		private void button1_Click(object sender,EventArgs e)
		{
			answer(comboBox1.Text);
		}
		private void comboBox1_KeyDown(object sender,KeyEventArgs e)
		{
			if(e.KeyCode==Keys.Enter) {
				answer(comboBox1.Text);
				e.Handled=true;
			}
		}
		private void menu_Click(object sender,EventArgs e)
		{
			answer(((ToolStripItem)sender).Text);
		}
		private string[] items(string text)
		{
			// "a!|!b!|!" gives two items; an empty string gives none.
			return text.Split(new string[] { "!|!" },StringSplitOptions.RemoveEmptyEntries);
		}
		private void timer1_Tick(object sender,EventArgs e)
		{
			if(res!=shownRes) {
				shownRes=res;
				// "hello<br/>world" shows on two lines; every other tag is then dropped.
				string text=Regex.Replace(res,"<br\\s*/?>","\r\n",RegexOptions.IgnoreCase);
				textBox1.Text=Regex.Replace(text,"<[^>]*>","");
				textBox1.SelectionStart=textBox1.Text.Length;
				textBox1.ScrollToCaret();
			}
			label1.Text=input;
			if(list!=shownList) {
				shownList=list;
				comboBox1.Items.Clear();
				comboBox1.Items.AddRange(items(list));
			}
			if(menu!=shownMenu) {
				shownMenu=menu;
				menuStrip1.Items.Clear();
				foreach(string item in items(menu)) {
					menuStrip1.Items.Add(item,null,menu_Click);
				}
			}
			if(msgbox[0]=="msg") {
				// The modal box still pumps messages, so the timer keeps ticking; marking the
				// request as taken first stops those ticks from opening a second box. The box's
				// result is then left in msgbox[0].
				msgbox[0]="msgl";
				msgbox[0]=MessageBox.Show(this,msgbox[1],msgbox[2]).ToString();
			}
			if(msgbox[0]=="err") {
				// Cleared before the modal box is shown, for the same reason.
				msgbox[0]="";
				MessageBox.Show(this,msgbox[1],"",MessageBoxButtons.OK,MessageBoxIcon.Error);
			}
			if(showConsole) {
				// A console the user closed is disposed, so a new one is made; one that was only
				// hidden is shown again.
				if(console==null||console.IsDisposed) {
					console=new SirConsole();
					console.mysir=sir;
				}
				console.Show();
				showConsole=false;
			}
			if(closeConsole) {
				if(console!=null) {
					console.Hide();
				}
				closeConsole=false;
			}
		}
		private void InitializeComponent()
		{
			this.timer1=new System.Windows.Forms.Timer();
			this.menuStrip1=new MenuStrip();
			this.textBox1=new TextBox();
			this.panel1=new Panel();
			this.label1=new Label();
			this.comboBox1=new ComboBox();
			this.button1=new Button();
			this.timer1.Interval=50;
			this.timer1.Tick+=new EventHandler(this.timer1_Tick);
			this.textBox1.Dock=DockStyle.Fill;
			this.textBox1.Multiline=true;
			this.textBox1.ReadOnly=true;
			this.textBox1.ScrollBars=ScrollBars.Vertical;
			this.textBox1.BackColor=Color.Black;
			this.textBox1.ForeColor=Color.FromArgb(0x00,0xFF,0x66);
			this.textBox1.Font=new Font("Verdana",12F);
			this.label1.AutoSize=true;
			this.label1.Location=new Point(4,9);
			this.comboBox1.DropDownStyle=ComboBoxStyle.DropDown;
			this.comboBox1.Location=new Point(200,5);
			this.comboBox1.Size=new Size(300,21);
			this.comboBox1.KeyDown+=new KeyEventHandler(this.comboBox1_KeyDown);
			this.button1.Location=new Point(510,4);
			this.button1.Size=new Size(75,23);
			this.button1.Text="OK";
			this.button1.Click+=new EventHandler(this.button1_Click);
			this.panel1.Dock=DockStyle.Bottom;
			this.panel1.Height=32;
			this.panel1.Controls.Add(this.label1);
			this.panel1.Controls.Add(this.comboBox1);
			this.panel1.Controls.Add(this.button1);
			this.ClientSize=new Size(600,400);
			this.Controls.Add(this.textBox1);
			this.Controls.Add(this.panel1);
			this.Controls.Add(this.menuStrip1);
			this.MainMenuStrip=this.menuStrip1;
			this.Text="Script";
			this.Load+=new EventHandler(this.Script_Load);
			this.FormClosed+=new FormClosedEventHandler(this.Script_FormClosed);
		}
	}
}
