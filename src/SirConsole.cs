/*
 * Shows a Sir object's 55x35 character grid as a text console split across four picture boxes, and
 * passes typed keys back to it. Console_Load starts four threads running update; each claims a
 * panel number through lastPanel and reads its quarter of the shared caras, colors and sfondos
 * arrays. It redraws only changed cells into its own bitmap and hands a copy to its picture box on
 * the UI thread. The threads read mysir on every pass, so nothing appears until it is set.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;

namespace SirCli
{
	public class SirConsole:Form
	{
		/// <summary>
		/// Shared screen state: the threads read its character, foreground and background grids and
		/// the updatec flag, and key presses write digkey.
		/// </summary>
		public Sir mysir;
		/// <summary>
		/// The update threads increment this to claim panels 1 to 4; a fifth thread would get 5,
		/// which takes panel 1's size and offsets but matches no picture box.
		/// </summary>
		int lastPanel=0;
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Timer timer1;
		private PictureBox pictureBox1;
		private PictureBox pictureBox2;
		private PictureBox pictureBox3;
		private PictureBox pictureBox4;
		public SirConsole() {
			this.MaximizeBox=false;
			this.MinimizeBox=false;
			this.FormBorderStyle=FormBorderStyle.FixedSingle;
			InitializeComponent();
		}
		private void Console_Load(object sender, EventArgs e)
		{
			// Four threads, one per panel, each looping until the form is disposed.
			Thread sx=new Thread(update);
			sx.Start();
			// Staggers the starts, but panel numbers follow the order in which threads reach
			// Interlocked.Increment, not the order they were started.
			Thread.Sleep(10);
			Thread sx2=new Thread(update);
			sx2.Start();
			Thread.Sleep(10);
			Thread sx3=new Thread(update);
			sx3.Start();
			Thread.Sleep(10);
			Thread sx4=new Thread(update);
			sx4.Start();
		}
		private void yForY()
		{
			
		}
		private void Console_KeyPress(object sender, KeyPressEventArgs e)
		{
			// Only the latest character is kept, so a key pressed before Sir reads digkey replaces
			// the previous one.
			mysir.digkey=e.KeyChar;
		}
		/// <summary>
		/// Maps a colour code from 0 to 15 to the cell background, and any other code to black;
		/// code 12, for example, gives Red.
		/// </summary>
		private Color getColor(char col)
		{
			Color res=Color.Black;
			switch(col)
			{
				 case (char)0:
            		res=Color.Black;
            		break;
				 case (char)1:
            		res=Color.DarkBlue;
            		break;
				 case (char)2:
            		res=Color.DarkGreen;
            		break;
				 case (char)3:
            		res=Color.DarkSeaGreen;
            		break;
				 case (char)4:
            		res=Color.DarkRed;
            		break;
				 case (char)5:
            		res=Color.DarkMagenta;
            		break;
				 case (char)6:
            		res=Color.DarkCyan;
            		break;
				 case (char)7:
            		res=Color.LightGray;
            		break;
				 case (char)8:
            		res=Color.Gray;
            		break;
				 case (char)9:
            		res=Color.Blue;
            		break;
				 case (char)10:
            		res=Color.Green;
            		break;
				 case (char)11:
            		res=Color.SeaGreen;
            		break;
				 case (char)12:
            		res=Color.Red;
            		break;
				 case (char)13:
            		res=Color.Magenta;
            		break;
				 case (char)14:
            		res=Color.Cyan;
            		break;
				 case (char)15:
            		res=Color.White;
            		break;
			}
			return res;
		}
		/// <summary>
		/// Same table as getColor, but it returns the shared stock brushes used to draw the glyph,
		/// which must not be disposed.
		/// </summary>
		private Brush getBrush(char col)
		{
			Brush res=Brushes.Black;
			switch(col)
			{
				 case (char)0:
            		res=Brushes.Black;
            		break;
				 case (char)1:
            		res=Brushes.DarkBlue;
            		break;
				 case (char)2:
            		res=Brushes.DarkGreen;
            		break;
				 case (char)3:
            		res=Brushes.DarkSeaGreen;
            		break;
				 case (char)4:
            		res=Brushes.DarkRed;
            		break;
				 case (char)5:
            		res=Brushes.DarkMagenta;
            		break;
				 case (char)6:
            		res=Brushes.DarkCyan;
            		break;
				 case (char)7:
            		res=Brushes.LightGray;
            		break;
				 case (char)8:
            		res=Brushes.Gray;
            		break;
				 case (char)9:
            		res=Brushes.Blue;
            		break;
				 case (char)10:
            		res=Brushes.Green;
            		break;
				 case (char)11:
            		res=Brushes.SeaGreen;
            		break;
				 case (char)12:
            		res=Brushes.Red;
            		break;
				 case (char)13:
            		res=Brushes.Magenta;
            		break;
				 case (char)14:
            		res=Brushes.Cyan;
            		break;
				 case (char)15:
            		res=Brushes.White;
            		break;
			}
			return res;
		}
		/// <summary>
		/// Each of the four threads takes the next value of lastPanel as its panel number: 1 top-left
		/// 25x15 cells, 2 top-right 30x15, 3 bottom-left 25x20, 4 bottom-right 30x20. Cells are 13
		/// pixels square, so panel 2 is 390x195.
		/// </summary>
		private void update()
		{
			// Each thread takes a different number, however close their starts.
			int num=Interlocked.Increment(ref lastPanel);
			Bitmap image=new Bitmap(13*25,15*13);
			if(num==2) {
				image=new Bitmap(13*30,15*13);
			}
			if(num==3) {
				image=new Bitmap(13*25,20*13);
			}
			if(num==4) {
				image=new Bitmap(13*30,20*13);
			}
			// offx and offy place the panel in the shared grid: panel 4 starts at column 25 and
			// row 15, so its local cell (0,0) reads grid cell (25,15).
			int cols=25;
			int rows=15;
			int offx=0;
			int offy=0;
			if(num==2) {
				cols=30;
				rows=15;
				offx=25;
			}
			if(num==3) {
				cols=25;
				rows=20;
				offy=15;
			}
			if(num==4) {
				cols=30;
				rows=20;
				offx=25;
				offy=15;
			}
			// Last-drawn character, foreground and background per cell; a cell is only re-rendered
			// on the thread's first pass, when one of them changes or updatec forces a full redraw.
			char[,] drawnChar=new char[cols,rows];
			char[,] drawnColor=new char[cols,rows];
			char[,] drawnBack=new char[cols,rows];
			bool first=true;
			Font font=new Font("Consolas",10,FontStyle.Bold);
			// The thread ends once the form is closed and disposed.
			while(!IsDisposed) {
				try{
				Brush fore=Brushes.White;
				Color back=Color.Black;
				bool drawn=false;
			for(int i=0;i<cols;i++)
			{
				for(int j=0;j<rows;j++)
				{
					int ix=i+offx;
					int jy=j+offy;
					char ck=mysir.caras[ix,jy];
					char cc=mysir.colors[ix,jy];
					char cs=mysir.sfondos[ix,jy];
					fore=getBrush(cc);
					back=getColor(cs);
					if(ck!=drawnChar[i,j]||drawnColor[i,j]!=cc||drawnBack[i,j]!=cs||mysir.updatec==true||first) {
						// Each glyph is drawn on its own transparent 13x13 bitmap, so pixels the
						// text leaves untouched keep alpha 0 and can take the background colour
						// when copied.
						Bitmap cell=new Bitmap(13,13);
						Graphics graphics=Graphics.FromImage(cell);
						graphics.DrawString(ck+"",font,fore,new PointF(0,0));					
						for(int g=0;g<13;g++)
						{
							for(int l=0;l<13;l++)
							{
								Color clr=cell.GetPixel(g,l);
								// Only fully transparent pixels get the background; partly covered
								// edge pixels keep the glyph's own colour and alpha.
								if(clr.A==0) {
									clr=back;
								}
								// Pixel (g,l) of cell (i,j) lands at (i*13+g, j*13+l), so pixel
								// (0,0) of cell (2,1) goes to (26,13).
								image.SetPixel(i*13+g,j*13+l,clr);
							}
						}
						graphics.Dispose();
						cell.Dispose();
						drawnChar[i,j]=ck;
						drawnColor[i,j]=cc;
						drawnBack[i,j]=cs;
						drawn=true;
					}
				}
			}	
			// Cleared by whichever thread finishes a pass first, so the others may skip the forced
			// redraw; each thread's first pass has painted all of its cells anyway.
			mysir.updatec=false;
			first=false;
			// The panels are shown on the UI thread: a repaint that runs while another thread
			// invalidates the control crashes GDI+ under Mono. Each gets a copy, as this thread
			// goes on drawing into image while the UI paints, and only when a cell has changed.
			if(drawn) {
			Invoke((MethodInvoker)delegate {
			Image shown=null;
			if(num==1) {
				shown=pictureBox1.Image;
				pictureBox1.Image=new Bitmap(image);
			}
			if(num==2) {
				shown=pictureBox2.Image;
				pictureBox2.Image=new Bitmap(image);
			}
			if(num==3) {
				shown=pictureBox3.Image;
				pictureBox3.Image=new Bitmap(image);
			}
			if(num==4) {
				shown=pictureBox4.Image;
				pictureBox4.Image=new Bitmap(image);
			}
			// The old image is disposed only after the new copy is assigned, so the box never
			// holds a disposed image; on the first pass there is none.
			if(shown!=null) {
				shown.Dispose();
			}
			});
			}
			}catch(Exception){
			}
			// The 10 ms pause sets how often each thread polls the shared arrays.
			Thread.Sleep(10);
			}
			// Reached only once the loop sees the form disposed.
			font.Dispose();
			image.Dispose();
		}
		private void changechar()
		{
		}
		private void imup()
		{
			
		}
		private void timer1_Tick(object sender, EventArgs e)
		{
			
		}
		private void button1_Click(object sender, EventArgs e)
		{
			
		}
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}
		/// <summary>
		/// Picture box sizes match the bitmaps update builds, 325 or 390 wide and 195 or 260 high,
		/// giving the 715x455 client area.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SirConsole));
			this.timer1 = new System.Windows.Forms.Timer(this.components);
			this.pictureBox1 = new System.Windows.Forms.PictureBox();
			this.pictureBox2 = new System.Windows.Forms.PictureBox();
			this.pictureBox3 = new System.Windows.Forms.PictureBox();
			this.pictureBox4 = new System.Windows.Forms.PictureBox();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox3)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox4)).BeginInit();
			this.SuspendLayout();
			// 
			// timer1
			// 
			this.timer1.Enabled = true;
			this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
			// 
			// pictureBox1
			// 
			this.pictureBox1.Location = new System.Drawing.Point(0, 0);
			this.pictureBox1.Name = "pictureBox1";
			this.pictureBox1.Size = new System.Drawing.Size(325, 195);
			this.pictureBox1.TabIndex = 0;
			this.pictureBox1.TabStop = false;
			// 
			// pictureBox2
			// 
			this.pictureBox2.Location = new System.Drawing.Point(324, 0);
			this.pictureBox2.Name = "pictureBox2";
			this.pictureBox2.Size = new System.Drawing.Size(390, 195);
			this.pictureBox2.TabIndex = 1;
			this.pictureBox2.TabStop = false;
			// 
			// pictureBox3
			// 
			this.pictureBox3.Location = new System.Drawing.Point(0, 194);
			this.pictureBox3.Name = "pictureBox3";
			this.pictureBox3.Size = new System.Drawing.Size(325, 260);
			this.pictureBox3.TabIndex = 2;
			this.pictureBox3.TabStop = false;
			// 
			// pictureBox4
			// 
			this.pictureBox4.Location = new System.Drawing.Point(324, 194);
			this.pictureBox4.Name = "pictureBox4";
			this.pictureBox4.Size = new System.Drawing.Size(390, 260);
			this.pictureBox4.TabIndex = 3;
			this.pictureBox4.TabStop = false;
			// 
			// SirConsole
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(715, 455);
			this.Controls.Add(this.pictureBox4);
			this.Controls.Add(this.pictureBox3);
			this.Controls.Add(this.pictureBox2);
			this.Controls.Add(this.pictureBox1);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "SirConsole";
			this.Text = "Console";
			this.Load += new System.EventHandler(this.Console_Load);
			this.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.Console_KeyPress);
			((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox3)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox4)).EndInit();
			this.ResumeLayout(false);
		}
	}
}
