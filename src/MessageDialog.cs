/*
 * Shows a borderless, per-pixel-alpha message balloon that fades in, stays for a set time and
 * fades out. A caller sets size, text area, background and duration, passes text through
 * setMessage, which expands {:name[key=value]} placeholders with current date and time values,
 * then calls showMessage. drawMessage renders background and text into balloonBmp, and every
 * repaint goes through SetLayeredWindowDelegate to UpdateLayeredWindow with dialogAlpha as the
 * whole-window opacity. status moves hide, busy, show, busy, hide, and fade workers on pool
 * threads read and write status and dialogAlpha alongside the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Threading;

namespace Horologram
{
	public partial class MessageDialog : Form
	{

		//コンストラクタ
		public MessageDialog(Form1 owner)
		{
			this.ownerForm = owner;

			// ウィンドウは手動で位置指定
			this.StartPosition = FormStartPosition.Manual;

			//TaskBarにこのFormを表示させない
			this.ShowInTaskbar = false;

			this.DoubleBuffered = true;

			this.Click += MessageDialog_Click;

		}

		void MessageDialog_Click(object sender, EventArgs e)
		{
			// Alpha 0 and a repaint hide the window at once; status "hide" ends a running fade-in,
			// makes a pending fade-out do nothing and lets the next showMessage start.
			dialogAlpha = 0;
			SetLayeredWindowDelegate(balloonBmp);
			status = "hide";
		}

		Form1 ownerForm;
		public string message = "";
		public int dialogWidth;
		public int dialogHeight;

		public int relX;
		public int relY;

		Bitmap balloonBmp;
		Image background;
		/// <summary>
		/// Area the message wraps into, in balloon bitmap coordinates.
		/// </summary>
		Rectangle textRect = new Rectangle();
		SolidBrush textBrush = new SolidBrush(Color.FromArgb(0x33,0x33,0x33));
		float textSize = 10F;

		/// <summary>
		/// Whole-window opacity 0 to 255; it starts at 0, so a first show stays invisible until the
		/// fade-in raises it.
		/// </summary>
		public int dialogAlpha;
		/// <summary>
		/// One of "hide", "busy" or "show"; showMessage starts only from "hide", and Sprite checks
		/// for "hide" before asking for a message.
		/// </summary>
		public string status = "hide";

		public int spacing;

		public int duration = 8000;
		public string side = "top";

		#region UpdateLayeredWindow用

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct BLENDFUNCTION
		{
			public byte BlendOp;
			public byte BlendFlags;
			public byte SourceConstantAlpha;
			public byte AlphaFormat;
		};

		//fix flags
		public const byte AC_SRC_OVER = 0x00;
		/// <summary>
		/// AC_SRC_ALPHA makes UpdateLayeredWindow use each pixel's own alpha, so transparent parts
		/// of the balloon stay see-through.
		/// </summary>
		public const byte AC_SRC_ALPHA = 0x01;
		public const int ULW_ALPHA = 0x02;
		#endregion

		#region DllImport

		// HDC GetDC(HWND hWnd)
		[DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		public static extern IntPtr GetDC(IntPtr hWnd);

		// HDC CreateCompatibleDC(HDC hdc)
		[DllImport("gdi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		public static extern IntPtr CreateCompatibleDC(IntPtr hdc);

		//HGDIOBJ SelectObject(HDC hdc,HGDIOBJ hgdiobj)
		[DllImport("gdi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		public static extern IntPtr SelectObject(IntPtr hdc, IntPtr hgdiobj);

		//int ReleaseDC(HWND hWnd,HDC hDC)
		[DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		public static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

		//int DeleteObject(HGDIOBJ hobject)
		[DllImport("gdi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		public static extern int DeleteObject(IntPtr hobject);

		//int DeleteDC(HDC hdc)
		[DllImport("gdi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		public static extern int DeleteDC(IntPtr hdc);

		//int UpdateLayeredWindow(HWND hwnd,HDC hdcDst,POINT *pptDst,SIZE *psize, HDC hdcSrc,POINT * pptSrc,COLORREF crKey,BLENDFUNCTION *pblend,DWORD dwFlags)
		[DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		public static extern int UpdateLayeredWindow(IntPtr hwnd, IntPtr hdcDst, [In] ref Point pptDst, [In] ref Size psize, IntPtr hdcSrc, [In] ref Point pptSrc, int crKey, [In] ref BLENDFUNCTION pblend, int dwFlags);

		#endregion


		//縁取りなしのウィンドウ（背景透過ウィンドウを作成するため、FormBorderStyle.NoneかつBackgroundImageは使用しない）
		protected override CreateParams CreateParams
		{
			get
			{
				CreateParams cp = base.CreateParams;

				// ウィンドウにWS_EX_LAYERED拡張スタイルを加え、レイヤードウィンドウにする。
				cp.ExStyle |= 0x80000;

				// 縁取りなしのレイヤードウィンドウでタスクバーに表示するために追加
				if (FormBorderStyle != FormBorderStyle.None)
				{
					cp.Style &= ~0x00800000;// WS_BORDER
					cp.Style &= ~0x00400000;// WS_DLGFRAME
					cp.Style &= ~0x00040000;// WS_THICKFRAME
				}

				return cp;
			}
		}

		public void setDialogSize(int width, int height)
		{
			this.dialogWidth = width;
			this.dialogHeight = height;
			this.Size = new Size(width,height);

		}

		public void setTextareaSize(int width, int height)
		{
			this.textRect.Size = new Size(width,height);

		}

		public void setTextColor(Color color)
		{
			this.textBrush = new SolidBrush(color);
		}

		public void setTextSize(float txtSize)
		{
			this.textSize = txtSize;
		}

		public void setRelativeLocation(int x, int y)
		{
			this.relX = x;
			this.relY = y;
		}

		public void setTextareaLocation(int x, int y)
		{
			this.textRect.Location = new Point(x,y);
		}

		public void setBackgroundImage(Image img)
		{
			this.background = img;
		}

		public void setMessage(string message)
		{
			// Placeholders are expanded once here, so a shown message keeps the time values from
			// when it was set.
			this.message = parsePlaceHolder(message);
		}

		public void drawMessage()
		{
			if(this.balloonBmp != null) this.balloonBmp.Dispose();
			this.balloonBmp = new Bitmap(dialogWidth,dialogHeight);

			Graphics g = Graphics.FromImage(balloonBmp);

			g.Clear(Color.Transparent);
			// The background is drawn at its own size from the top-left, so anything beyond
			// dialogWidth by dialogHeight is cut off.
			g.DrawImage(background,0,0,background.Width,background.Height);

			g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.SystemDefault;
			Font font = new Font(FontFamily.GenericSansSerif,textSize);
			
			g.DrawString(this.message,font,this.textBrush,this.textRect);

			// Pushes the new bitmap at the current dialogAlpha, which is 0 at the start of a show,
			// so nothing appears before the fade-in.
			SetLayeredWindowDelegate(balloonBmp);
			font.Dispose();
			g.Dispose();
		}

		public void setDuration(int duration)
		{
			this.duration = duration;
		}

		public void showMessage()
		{
			// Calls while a balloon is fading or shown are ignored, not queued.
			if(status == "hide")
			{
				// "busy" keeps a second call and message sprites from starting another show
				// before the fade worker runs.
				this.status = "busy";
				drawMessage();

				showGradually();

				// The timer starts together with the fade-in, so duration includes the fade-in
				// time; hideGradually then acts only if status has reached "show".
				SetTimeout(() => {
					hideGradually();
				},this.duration);
			}
		}

		private void workerShow_DoWork(object sender,DoWorkEventArgs e){
			
					// Runs on a pool thread, with status already "busy". A click on the balloon
					// sets it to "hide", which stops the fade-in.

					while (dialogAlpha < 255 && status == "busy")
					{
						// Steps of 5 take 51 steps from 0 to 255, each with a 1 ms sleep and a
						// repaint marshalled to the UI thread.
						dialogAlpha += 5;
						if(dialogAlpha > 255) dialogAlpha = 255;
						Thread.Sleep(1);

						SetLayeredWindowDelegate(balloonBmp);
					}
					// If a click set status to "hide" meanwhile, it is left as is so the click
					// wins.
					if(status == "busy") this.status = "show";
		}

		private void workerHide_DoWork(object sender,DoWorkEventArgs e){
			
			// Acts only from "show": after a click the balloon is already hidden, and during a
			// fade-in this call does nothing.
			if(status == "show"){
		
				this.status = "busy";

				while (dialogAlpha > 0)
				{
					// Steps of 2 take 128 steps from 255 to 0, so fading out is slower than fading
					// in; a click ends the loop early by setting dialogAlpha to 0.
					dialogAlpha -= 2;
					if(dialogAlpha < 0) dialogAlpha = 0;
					Thread.Sleep(1);
					

					SetLayeredWindowDelegate(balloonBmp);
				}
				this.status = "hide";
					
			}
				
		}

		public void showGradually()
		{
			BackgroundWorker showWorker = new BackgroundWorker();
			showWorker.WorkerSupportsCancellation = true;
			showWorker.DoWork += new DoWorkEventHandler(workerShow_DoWork);
			showWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(delegate(object sender,RunWorkerCompletedEventArgs e){

					showWorker.Dispose();

			});

			showWorker.RunWorkerAsync();
			
		}

		public void hideGradually()
		{

			BackgroundWorker hideWorker = new BackgroundWorker();
			hideWorker.WorkerSupportsCancellation = true;
			hideWorker.DoWork += new DoWorkEventHandler(workerHide_DoWork);
			hideWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(delegate(object sender, RunWorkerCompletedEventArgs e){

					hideWorker.Dispose();
					
			});

			hideWorker.RunWorkerAsync();
			
		}

		/// <summary>
		/// The worker only sleeps on a pool thread; fn runs from RunWorkerCompleted, which
		/// BackgroundWorker raises on the starting thread when it has a Windows Forms
		/// synchronization context, as inside ownerForm.Invoke.
		/// </summary>
		public BackgroundWorker SetTimeout(Action fn,int time){
			BackgroundWorker worker = new BackgroundWorker();
			worker.WorkerSupportsCancellation = true;
			worker.DoWork += new DoWorkEventHandler(delegate(object sender,DoWorkEventArgs e){

					Thread.Sleep(time);
					
			});

			worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(delegate(object sender, RunWorkerCompletedEventArgs e){

					fn();
					worker.Dispose();

			});

			worker.RunWorkerAsync();

			return worker;
		}

		//ウィンドウをレイヤードウィンドウにする
		public void SetLayeredWindow(Bitmap srcBitmap)
		{
			// All handles start at zero so the finally block frees only what was actually created.
			IntPtr screenDc = IntPtr.Zero;
			IntPtr memDc = IntPtr.Zero;
			IntPtr hBitmap = IntPtr.Zero;
			IntPtr hOldBitmap = IntPtr.Zero;

			try
			{
				if(!this.IsDisposed){
					screenDc = GetDC(IntPtr.Zero); 
					memDc = CreateCompatibleDC(screenDc);
					//親ウィンドウによっては演算で計算できないので、親ウィンドウに関係なく色を指定する
					hBitmap = srcBitmap.GetHbitmap(Color.FromArgb(0));
					// The memory DC must hold the bitmap as the source for UpdateLayeredWindow;
					// the previous selection is kept so it can be restored before the bitmap is
					// deleted.
					hOldBitmap = SelectObject(memDc, hBitmap);

					BLENDFUNCTION blend = new BLENDFUNCTION();
					blend.BlendOp = AC_SRC_OVER;
					blend.BlendFlags = 0;
					// Scales every pixel's own alpha: a pixel at 255 with dialogAlpha 128 shows at
					// about half opacity.
					blend.SourceConstantAlpha = (byte)this.dialogAlpha; //透明化（0-255）
					blend.AlphaFormat = AC_SRC_ALPHA;

					Point pDst = new Point(Left, Top);
					Size sizeWnd = new Size(srcBitmap.Width, srcBitmap.Height);
					Point pSrc = new Point(0, 0);

					UpdateLayeredWindow(Handle, screenDc,ref pDst, ref sizeWnd, memDc, ref pSrc, 0, ref blend, ULW_ALPHA);
				}
			}
			finally
			{
				if (screenDc != IntPtr.Zero)ReleaseDC(IntPtr.Zero, screenDc);
				if (hBitmap != IntPtr.Zero)
				{
					// Selected back out first, because GDI does not delete an object still
					// selected into a DC.
					SelectObject(memDc, hOldBitmap);
					DeleteObject(hBitmap);
				}
				if (memDc != IntPtr.Zero)DeleteDC(memDc);
			}
		}

		private delegate void SetLayeredWindowCallback(Bitmap image);
		private void SetLayeredWindowDelegate(Bitmap bmp)
		{
			// Fade workers call from pool threads while SetLayeredWindow reads Handle and
			// Left/Top, so the call re-enters itself on the UI thread.
			if (this.InvokeRequired && !this.IsDisposed)
			{
				SetLayeredWindowCallback callback = new SetLayeredWindowCallback(SetLayeredWindowDelegate);
				try
				{
					// Invoke blocks until the repaint is done, which paces each fade step;
					// exceptions, such as from a form disposed mid-fade, are dropped.
					this.Invoke(callback, bmp);
				}
				catch (Exception)
				{

				}
			}
			else
			{
				SetLayeredWindow(bmp);
			}
		}

		private string parsePlaceHolder(string text){
			// For example "{:week[lang=en]}" gives name "week" and params "lang=en"; the lazy
			// groups stop at the first "]}".
			Regex placeholderPattern = new Regex(@"\{:([0-9a-zA-z_\-]+?)\[([0-9a-zA-z_\-\s=]*?)\]\}");

			Match m = placeholderPattern.Match(text);

			Regex paramPattern = new Regex(@"([0-9a-zA-z_\-]+)=(.+)");
			// Splits params at whitespace, so "lang=ja x=1" gives two key=value pieces.
			Regex ptn = new Regex(@"[\s+]");
			while (m.Success)
			{
				string funcType = m.Groups[1].Value;
				string callParams = m.Groups[2].Value;

				Dictionary<string,string> paramValueMap = new Dictionary<string, string>();

				if(callParams != ""){
					string[] pieces = ptn.Split(callParams);
					Match paramPair;
					foreach (string el in pieces)
					{
						paramPair = paramPattern.Match(el);
						if(paramPair.Length > 0)	{
							string key = paramPair.Groups[1].Value;
							string value = paramPair.Groups[2].Value;

							// A key given twice makes Add throw ArgumentException.
							paramValueMap.Add(key,value);
						}
					}
				}


				string funcValue = getPlaceHolderValue(funcType,paramValueMap);

				// Matching runs over the original text, and Replace swaps every copy of this
				// placeholder at once, so a later identical match finds nothing left to replace.
				text = text.Replace(m.Groups[0].Value,funcValue);
				m = m.NextMatch();
			}

			return text;
		}

		private string getPlaceHolderValue(string type, Dictionary<string,string> table){
			string funcValue = "";
			// Only lang is read from the parameters; an unknown name yields an empty string in
			// place of the placeholder.
			string lang = (table.ContainsKey("lang")) ? table["lang"] : "";
			DateTime now = DateTime.Now;

			if(type == "year"){
				funcValue = now.Year.ToString();
			}
			else if(type == "month"){
				// With lang=en April gives "April"; without lang it gives "4".
				funcValue = (table.ContainsKey("lang")) ? getMonthName(now.Month,lang) : now.Month.ToString();
			}
			else if(type == "day" || type == "date"){
				funcValue = now.Day.ToString();
			}
			else if(type == "suffix"){
				funcValue = now.Day.ToString() + DigitItem.getSuffix(now.Day);
			}
			else if(type == "week"){
				funcValue = (lang != "") ? getWeekName((int)now.DayOfWeek, lang) : ((int)now.DayOfWeek).ToString();
			}
			else if(type == "hour" || type == "hour_12"){
				// "%h" is the unpadded 12-hour hour: 15:00 gives "3" and 00:30 gives "12"; hour_24
				// pads, so 07:00 gives "07".
				funcValue = now.ToString("%h");
			}
			else if(type == "hour_24"){
				funcValue = now.ToString("HH");
			}
			else if(type == "minute"){
				funcValue = now.Minute.ToString();
			}
			else if(type == "second"){
				funcValue = now.Second.ToString();
			}
			else if(type == "ampm"){
				// Without lang the lowercase dotted form is used, the same as getAmPm's en-abbr
				// and default cases.
				funcValue = (lang != "") ? getAmPm(now.Hour,table["lang"]) : ((now.Hour < 12) ? 	"a.m." : "p.m.");
			}

			return funcValue;
		}

		private string getSuffix(int num){
			string suffix = "";

			return suffix;
		}

		private string getAmPm(int hour, string lang = "en"){
			string str = "";
			bool am = hour < 12;
			switch(lang){

				case "en": 
					str = am ? "AM" : "PM";
					break;
				case "en-abbr": 
					str = am ? "a.m." : "p.m.";
					break;
				case "ja": 
					str = am ? "午前" : "午後";
					break;
				default:
					str = am ? "a.m." : "p.m.";
					break;
			}
			return str;
		}

		/// <summary>
		/// Keys follow DayOfWeek with 0 as Sunday; an unrecognised lang returns the number as text,
		/// and with a known lang a week outside 0 to 6 throws KeyNotFoundException.
		/// </summary>
		private string getWeekName(int week, string lang = "en"){

			Dictionary<int,string> enFull = new Dictionary<int, string>();
			Dictionary<int,string> enAbbr = new Dictionary<int, string>();
			Dictionary<int,string> jaFull = new Dictionary<int, string>();

			enFull[0] = "Sunday";
			enFull[1] = "Monday";
			enFull[2] = "Tuesday";
			enFull[3] = "Wednesday";
			enFull[4] = "Thursday";
			enFull[5] = "Friday";
			enFull[6] = "Saturday";

			enAbbr[0] = "Sun.";
			enAbbr[1] = "Mon.";
			enAbbr[2] = "Tue.";
			enAbbr[3] = "Wed.";
			enAbbr[4] = "Thu.";
			enAbbr[5] = "Fri.";
			enAbbr[6] = "Sat.";

			jaFull[0] = "日"; 
			jaFull[1] = "月"; 
			jaFull[2] = "火"; 
			jaFull[3] = "水"; 
			jaFull[4] = "木"; 
			jaFull[5] = "金"; 
			jaFull[6] = "土";

			switch(lang){

				case "en": 
					return enFull[week];
				case "en-abbr": 
					return enAbbr[week];
				case "ja": 
					return jaFull[week];
			}
			return week.ToString();
		}

		/// <summary>
		/// Keys 1 to 12 match DateTime.Month; an unrecognised lang returns the number as text.
		/// </summary>
		private string getMonthName(int month, string lang){
			Dictionary<int,string> enFull = new Dictionary<int, string>();
			Dictionary<int,string> enAbbr = new Dictionary<int, string>();
			Dictionary<int,string> jaFull = new Dictionary<int, string>();

			enFull[1] = "January";
			enFull[2] = "February";
			enFull[3] = "March";
			enFull[4] = "April";
			enFull[5] = "May";
			enFull[6] = "June";
			enFull[7] = "July";
			enFull[8] = "August";
			enFull[9] = "September";
			enFull[10] = "October";
			enFull[11] = "November";
			enFull[12] = "December";

			enAbbr[1] = "Jan.";
			enAbbr[2] = "Feb.";
			enAbbr[3] = "Mar.";
			enAbbr[4] = "Apr.";
			enAbbr[5] = "May.";
			enAbbr[6] = "Jun.";
			enAbbr[7] = "Jul.";
			enAbbr[8] = "Aug.";
			enAbbr[9] = "Sep.";
			enAbbr[10] = "Oct.";
			enAbbr[11] = "Nov.";
			enAbbr[12] = "Dec.";

			jaFull[1] = "睦月";
			jaFull[2] = "如月";
			jaFull[3] = "弥生";
			jaFull[4] = "卯月";
			jaFull[5] = "皐月";
			jaFull[6] = "水無月";
			jaFull[7] = "文月";
			jaFull[8] = "葉月";
			jaFull[9] = "長月";
			jaFull[10] = "神無月";
			jaFull[11] = "霜月";
			jaFull[12] = "師走";

			switch(lang){

				case "en": 
					return enFull[month];
				case "en-abbr": 
					return enAbbr[month];
				case "ja": 
					return jaFull[month];
			}
			return month.ToString();
		}
	}
}
