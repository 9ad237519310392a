/*
 * Runs the clock window as a borderless layered window whose picture a background loop draws. The
 * constructor loads the config and theme through XmlParser, builds the tray and context menus,
 * creates the handle and starts mainWorker. Each frame the worker clears a canvas, copies
 * spriteList and eventList under a lock on eventList, draws the sprites and runs the events. It
 * then scales the canvas and pushes it to the screen on the UI thread with UpdateLayeredWindow.
 * loadTheme takes the same lock while it replaces the lists, and the message dialog is kept beside
 * the window after moves, scale changes and theme loads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;
using System.Drawing;
using System.Drawing.Imaging;

namespace Horologram
{
    public partial class Form1 : Form
    {

        /// <summary>
        /// Four packed bytes in the order UpdateLayeredWindow expects for its blend argument.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct BLENDFUNCTION
        {
            public byte BlendOp;
            public byte BlendFlags;
            public byte SourceConstantAlpha;
            public byte AlphaFormat;
        }

        private delegate void SetLayeredWindowCallback(Bitmap image);

        /// <summary>
        /// AC_SRC_ALPHA with SourceConstantAlpha 255 makes each pixel's own alpha decide its
        /// transparency; ULW_ALPHA tells UpdateLayeredWindow to use the blend function.
        /// </summary>
        public const Byte AC_SRC_OVER = 0;
        public const Byte AC_SRC_ALPHA = 1;
        public const int ULW_ALPHA = 2;

        [DllImport("user32.dll", ExactSpelling = true, SetLastError = true)]
        public static extern IntPtr GetDC(IntPtr hWnd);

        [DllImport("gdi32.dll", ExactSpelling = true, SetLastError = true)]
        public static extern IntPtr CreateCompatibleDC(IntPtr hdc);

        [DllImport("gdi32.dll", ExactSpelling = true, SetLastError = true)]
        public static extern IntPtr SelectObject(IntPtr hdc, IntPtr hgdiobj);

        [DllImport("user32.dll", ExactSpelling = true)]
        public static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

        [DllImport("gdi32.dll", ExactSpelling = true, SetLastError = true)]
        public static extern int DeleteObject(IntPtr hobject);

        [DllImport("gdi32.dll", ExactSpelling = true, SetLastError = true)]
        public static extern int DeleteDC(IntPtr hdc);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern int UpdateLayeredWindow(IntPtr hwnd, IntPtr hdcDst,
     [In]ref Point pptDst, [In]ref Size psize, IntPtr hdcSrc, [In]ref Point pptSrc,
     Int32 crKey, [In] ref BLENDFUNCTION pblend, Int32 dwFlags);

        /// <summary>
        /// Must run on the UI thread because it uses Handle and sets Size. The bitmap is turned
        /// into a GDI bitmap, selected into a memory DC compatible with the screen, and handed to
        /// UpdateLayeredWindow. The finally block frees only the handles that were actually
        /// obtained, so a failure partway still cleans up.
        /// </summary>
        public void SetLayeredWindow(Bitmap srcBitmap)
        {
            IntPtr screenDc = IntPtr.Zero;
            IntPtr memDc = IntPtr.Zero;
            IntPtr bmp = IntPtr.Zero;
            IntPtr oldBmp = IntPtr.Zero;
            try
            {
                // Leaves before any handle is obtained, so the finally block finds them all zero.
                if (IsDisposed) return;
                screenDc = GetDC(IntPtr.Zero);
                memDc = CreateCompatibleDC(screenDc);
                // Creates a new GDI bitmap that this method owns and deletes in the finally block.
                bmp = srcBitmap.GetHbitmap(Color.FromArgb(0));
                oldBmp = SelectObject(memDc, bmp);

                var blend = new BLENDFUNCTION()
                {
                    BlendOp = AC_SRC_OVER,
                    BlendFlags = 0,
                    SourceConstantAlpha = 255,
                    AlphaFormat = AC_SRC_ALPHA
                };

                // Makes the form bounds match the picture; a 200×100 canvas at scale 0.5 gives a
                // 100×50 window.
                Size = new Size(srcBitmap.Width, srcBitmap.Height);

                var topLoc = new Point(Left, Top);
                var bitMapSize = new Size(srcBitmap.Width, srcBitmap.Height);
                var srcLoc = new Point(0, 0);
                UpdateLayeredWindow(Handle, screenDc, ref topLoc, ref bitMapSize, memDc,
                    ref srcLoc, 0, ref blend, ULW_ALPHA);
            }
            finally
            {
                if (screenDc != IntPtr.Zero)
                    ReleaseDC(IntPtr.Zero, screenDc);
                if (bmp != IntPtr.Zero)
                {
                    // The old bitmap is put back into memDc before the new one is deleted, because
                    // GDI should not delete a bitmap while a DC still holds it.
                    SelectObject(memDc, oldBmp);
                    DeleteObject(bmp);
                }
                if (memDc != IntPtr.Zero)
                    DeleteDC(memDc);
            }
        }

        // 拡大率に合わせて描き直し、レイヤードウィンドウに反映
        private void SetLayeredWindowDelegate(Bitmap image)
        {
            // Example: a 300×120 canvas at scale 0.75 gives a 225×90 bitmap.
            var bc_width = (int)Math.Round(canvasWidth * scale);
            var bc_height = (int)Math.Round(canvasHeight * scale);

            // A zero size makes the Bitmap constructor throw, so the frame is skipped instead.
            if (bc_width == 0 || bc_height == 0) return;
            var bitmap = new Bitmap(bc_width, bc_height);
            var g = Graphics.FromImage(bitmap);
            // At 100% the pixels copy one to one; when shrinking, bilinear smooths the result.
            g.InterpolationMode = (scale == 1.0) ? System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor : System.Drawing.Drawing2D.InterpolationMode.Bilinear;
            g.DrawImage(image, 0, 0, bc_width, bc_height);
            // On the worker thread this calls itself again on the UI thread, where InvokeRequired
            // is false, so that pass goes to SetLayeredWindow. The already scaled bitmap is
            // redrawn at the same size on that pass.
            if (this.InvokeRequired && IsDisposed == false)
            {
                try{ 
                var d = new SetLayeredWindowCallback(SetLayeredWindowDelegate);
                // Invoke can fail once the form is closing; the frame is dropped, its bitmap is
                // still freed below, and the loop tries again on the next frame.
                Invoke(d, new object[] { bitmap });
                }catch(Exception) {
                }
            }
            else
            {
                SetLayeredWindow(bitmap);
            }
            // Invoke waits until the UI thread has finished, so the bitmap is no longer in use
            // when it is disposed here.
            bitmap.Dispose();
            g.Dispose();
        }
        /// <summary>
        /// 0x80000 is WS_EX_LAYERED. The three style bits cleared below are WS_BORDER, WS_DLGFRAME
        /// and WS_THICKFRAME.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                // ウィンドウをレイヤードウィンドウにする
                cp.ExStyle |= 0x80000;
                if (this.FormBorderStyle != System.Windows.Forms.FormBorderStyle.None)
                {
                    // 枠線とタイトルバーを消す
                    cp.Style &= ~0x00800000;
                    cp.Style &= ~0x00400000;
                    // サイズ変更枠を消す
                    cp.Style &= ~0x00040000;
                }
                return cp;
            }
        }

        private Bitmap bmp;

        /// <summary>
        /// Cursor position in client coordinates at the last left-button press; dragging moves the
        /// window by the offset from this point.
        /// </summary>
        private Point mousePoint;
        private bool dragging;  // マウスドラッグ中かどうか

        private volatile bool running = true;  // スレッド動作中フラグ
        private double nextFrame = Environment.TickCount;       // 次に描画するタイミング
        /// <summary>
        /// About 30 frames per second.
        /// </summary>
        private float period = 33.333332f;           // 周期[ms]
        /// <summary>
        /// One of 1.0, 0.75, 0.5 or 0.25 from the size menu. The window shows the canvas multiplied
        /// by this value.
        /// </summary>
        public double scale = 1.0;            // 拡大率

        public XmlParser xmlParser;

        public NotifyIcon notifyIcon1 = new NotifyIcon();
        private Thread mainThread;

        public String currentTheme = "pendulum";

        // スプライトリスト
        public List<Sprite> spriteList = new List<Sprite>();
        /// <summary>
        /// This list is also the lock object that guards both spriteList and eventList.
        /// </summary>
        public List<EventSchedule> eventList = new List<EventSchedule>();
        // メインウィンドウのサイズ
        public int canvasWidth;
        public int canvasHeight;
        // 描画ループスレッド
        private Thread tickThread;

        /// <summary>
        /// Read only once, in the constructor after loadConfig, to decide whether the theme menu is
        /// added at all.
        /// </summary>
        public bool themeSelectable = true;
        public bool soundEnabled = true;
        public bool dialogEnabled = true;

        public BackgroundWorker mainWorker = new BackgroundWorker();

        public MessageDialog mDialog;

        // コンテキストメニュー
        private ContextMenuStrip iconContextMenu = new ContextMenuStrip();
        private ToolStripMenuItem menuThemes = new ToolStripMenuItem("テーマ");
        private ToolStripMenuItem menuReload = new ToolStripMenuItem("再読み込み");
        private ToolStripMenuItem menuScale = new ToolStripMenuItem("サイズ");
        private ToolStripMenuItem menuSound = new ToolStripMenuItem("音声");
        private ToolStripMenuItem menuDialog = new ToolStripMenuItem("ダイアログ");
        private ToolStripMenuItem menuTopMost = new ToolStripMenuItem("常に最前面に表示");
        private ToolStripMenuItem menuExit = new ToolStripMenuItem("終了(&X)");

        /// <summary>
        /// Rebuilds the four size items: 100, 75, 50 and 25%. Each handler keeps its own value
        /// because value is declared inside the loop. A click sets scale and rebuilds the menu so
        /// the check mark moves. It also moves the dialog right away, while the window itself
        /// resizes on the next frame through SetLayeredWindow.
        /// </summary>
        public void initScaleMenu()
        {
            menuScale.DropDownItems.Clear();

            for (int v = 100; v >= 25; v -= 25)
            {
                var item = new ToolStripMenuItem(v.ToString() + "%");
                item.CheckOnClick = false;
                var value = v / 100.0;
                item.Click += (sender, e) =>
                {
                    scale = value;
                    initScaleMenu();
                    this.adjustMessageDialogLocation();
                };
                // The exact comparison works because scale only ever comes from this same v /
                // 100.0 expression, or from its start value of 1.0.
                if (scale == value) item.Checked = true;
                menuScale.DropDownItems.Add(item);
            }
        }

        /// <summary>
        /// mDialog is created before loadTheme because loadTheme hides and repositions it.
        /// loadConfig runs before loadTheme and before the menu check marks read TopMost,
        /// soundEnabled and dialogEnabled.
        /// </summary>
        public Form1()
        {
            // ウインドウスタイル
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            this.MinimumSize = new Size(1, 1);
            this.mDialog = new MessageDialog(this);

            // イベントハンドラ
            Microsoft.Win32.SystemEvents.SessionEnding += new SessionEndingEventHandler(this.SystemEvents_SessionEnding);

            FormClosing += new FormClosingEventHandler(this.Form1_Closing);
            MouseDown += new MouseEventHandler(this.Form1_MouseDown);
            MouseMove += new MouseEventHandler(this.Form1_MouseMove);

            // ちらつき防止
            DoubleBuffered = true;

            xmlParser = new XmlParser(this);
            xmlParser.loadConfig();
            loadTheme();
            loadThemeList();

            menuTopMost.Click += menuTopMost_Click;
            menuSound.Click += menuSound_Click;
            menuDialog.Click += menuDialog_Click;

            // The initial check marks follow the values as they stand after the config has loaded.
            if (this.TopMost) this.menuTopMost.Checked = true;
            if (this.soundEnabled) this.menuSound.Checked = true;
            if (this.dialogEnabled) this.menuDialog.Checked = true;

            initScaleMenu();
            if (this.themeSelectable) this.iconContextMenu.Items.Add(this.menuThemes);
            this.iconContextMenu.Items.Add(this.menuScale);
            this.iconContextMenu.Items.Add(this.menuTopMost);
            this.iconContextMenu.Items.Add(this.menuSound);
            this.iconContextMenu.Items.Add(this.menuDialog);
            this.iconContextMenu.Items.Add(new ToolStripSeparator());// separater
            this.iconContextMenu.Items.Add(this.menuExit);

            menuReload.Click += menuReload_Click;
            menuExit.Click += menuExit_Click;
            this.ContextMenuStrip = iconContextMenu;
            this.notifyIcon1.ContextMenuStrip = iconContextMenu;
            this.notifyIcon1.DoubleClick += notifyicon1_DoubleClick;

            // Keeps the dialog attached to the window while it is dragged.
            this.Move += (sender, e) =>
            {
                adjustMessageDialogLocation();
            };
            

            mainWorker.DoWork += mainWorker_DoWork;
            mainWorker.WorkerSupportsCancellation = true;
            // Rendering runs on a background worker; every window update is marshalled back
            // through SetLayeredWindowDelegate.
            // ハンドルがないと InvokeRequired が false になり描画スレッドでウィンドウが作られるので、先に作っておく
            CreateHandle();
            mainWorker.RunWorkerAsync();
        }

        /// <summary>
        /// g and canvas are shared by the worker loop and loadTheme, which replaces both.
        /// </summary>
        public Graphics g;
        Bitmap canvas;

        /// <summary>
        /// Paces frames against startTick: frame n is due at n × period ms. Example: frame 3 is due
        /// at 99 ms, so if 80 ms have passed the loop sleeps 19 ms. Once a full second has passed,
        /// the counter and start tick reset, so timing drift stays within one second.
        /// </summary>
        private void mainWorker_DoWork( object sender, DoWorkEventArgs e)
    {
            int second;
            int frameCounter = 0;
            int frameCounterTiming = -1;

            int startTick = Environment.TickCount;
            canvas = new Bitmap(canvasWidth, canvasHeight);
            g = Graphics.FromImage(canvas);

            while (true)
            {
                var controlTiming = (int)(frameCounter * period);
                var now = DateTime.Now;
                second = now.Second;

                var currentTick = Environment.TickCount;
                var deltaTick = currentTick - startTick;


                // 秒表示が変わったとき
                if (frameCounterTiming != second)
                {
                    onTick();
                }

                // Clearing to transparent leaves every pixel that no sprite draws on fully
                // see-through in the layered window.
                g.Clear(Color.Transparent);
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.High;
                // テーマの読み込み中に一覧が書き換わっても止まらないよう、写しを描く
                Sprite[] sprites;
                EventSchedule[] events;
                lock (eventList)
                {
                    sprites = spriteList.ToArray();
                    events = eventList.ToArray();
                }
                // Sprites are drawn in list order, so later ones appear on top.
                foreach (var sprite in sprites)
                {
                    sprite.draw(g);
                }
                foreach (var ev in events)
                {
                    ev.doAction();
                }
                // The canvas is passed at full size; scaling happens inside
                // SetLayeredWindowDelegate.
                SetLayeredWindowDelegate(canvas);


                // Sleeps only when ahead of schedule; a late frame starts the next one at once.
                if (controlTiming > deltaTick)
                {
                    Thread.Sleep(controlTiming - deltaTick);
                }

                frameCounterTiming = second;
                frameCounter++;

                if (deltaTick >= 1000)
                {
                    startTick = currentTick;
                    frameCounter = 0;
                }
            }
        }

        private void onTick()
        {
        }

        // テーマ列挙
        private void loadThemeList()
        {
            // テーマ一覧を取得
            String[] dirs = Directory.GetDirectories("theme/");

            // Rebuilt on every call: the reload item, a separator, then one entry per folder.
            menuThemes.DropDownItems.Clear();
            menuThemes.DropDownItems.Add(menuReload);
            menuThemes.DropDownItems.Add(new ToolStripSeparator());   // separator
            // Each theme is a subdirectory of theme/ and its folder name is the theme name.
            foreach (var dir in dirs)
            {
                var name = System.IO.Path.GetFileName(dir);
                var item = new ToolStripMenuItem(name);
                menuThemes.DropDownItems.Add(item);
                // loadTheme calls loadThemeList again, so the check mark moves to the chosen
                // theme.
                item.Click  += (sender, e) =>
                {
                    currentTheme = name;
                    loadTheme();
                };
                item.Checked = name == currentTheme;
            }
        }

        /// <summary>
        /// Under the lock it empties both lists, hides the dialog and parses the theme. It then
        /// rebuilds the theme menu, shows the tray icon and makes a new canvas at canvasWidth and
        /// canvasHeight as they stand after parsing.
        /// </summary>
        private void loadTheme()
        {
            // Old sprites and events are dropped before parsing, so the new theme starts empty.
            // 描画スレッドが一覧の写しを取るときと重ならないようにする
            lock (eventList)
            {
                spriteList.Clear();
                eventList.Clear();
                mDialog.hideGradually();
                xmlParser.loadTheme(currentTheme);
            }
            loadThemeList();

            this.notifyIcon1.Visible = true;
            canvas = new Bitmap(canvasWidth, canvasHeight);
            g = Graphics.FromImage(canvas);

            adjustMessageDialogLocation();
        }

        private void Form1_MouseDown(object sender, MouseEventArgs e)
        {
            if ((e.Button & MouseButtons.Left) == MouseButtons.Left)
            {
                // フォーカスを変更
                Activate();

                // Stored in client coordinates, the same frame as e.X and e.Y in MouseMove.
                mousePoint = new System.Drawing.Point(e.X, e.Y);
            }
        }

        /// <summary>
        /// Moves the window by the pointer's offset from the press point. Example: pressed at
        /// (10,5) and moved to (14,5), the window shifts 4 right, which puts the pointer back at
        /// (10,5) inside it.
        /// </summary>
        private void Form1_MouseMove(object sender, MouseEventArgs e)
        {
            if ((e.Button & MouseButtons.Left) == MouseButtons.Left)
            {
                Left = Left + e.X - mousePoint.X;
                Top = Top + e.Y - mousePoint.Y;
            }
        }

        private void Form1_Closing(object sender, EventArgs e)
        {
            this.onExit();
        }

        private void SystemEvents_SessionEnding(object sender, SessionEndingEventArgs e)
        {
            // Windowsが終了したときの処理
        }

        /// <summary>
        /// Saves the config first, then unhooks the handlers, hides the tray icon and exits the
        /// application.
        /// </summary>
        public void onExit()
        {
            xmlParser.saveConfig();

            Microsoft.Win32.SystemEvents.SessionEnding -= new SessionEndingEventHandler(this.SystemEvents_SessionEnding);
            // Application.Exit は FormClosing を発生させるので、ここに戻ってこないよう外す
            FormClosing -= new FormClosingEventHandler(this.Form1_Closing);
            this.notifyIcon1.Visible = false;
            Application.Exit();
        }

        public void menuExit_Click(object sender, EventArgs e)
        {
            this.onExit();
        }

        /// <summary>
        /// The dialog follows the window's TopMost setting so it stays at the same level as the
        /// window.
        /// </summary>
        public void menuTopMost_Click(object sender, EventArgs e)
        {
            if (this.TopMost)
            {
                this.menuTopMost.Checked = false;
                this.TopMost = false;
                mDialog.TopMost = false;
            }
            else
            {
                this.menuTopMost.Checked = true;
                this.TopMost = true;
                mDialog.TopMost = true;
            }
        }

        /// <summary>
        /// Only flips the flag and its check mark.
        /// </summary>
        public void menuSound_Click(object sender, EventArgs e)
        {
            if (this.soundEnabled)
            {
                this.menuSound.Checked = false;
                this.soundEnabled = false;
            }
            else
            {
                this.menuSound.Checked = true;
                this.soundEnabled = true;
            }
        }

        /// <summary>
        /// Only flips the flag and its check mark.
        /// </summary>
        public void menuDialog_Click(object sender, EventArgs e)
        {
            if (this.dialogEnabled)
            {
                this.menuDialog.Checked = false;
                this.dialogEnabled = false;
            }
            else
            {
                this.menuDialog.Checked = true;
                this.dialogEnabled = true;
            }
        }

        public void menuReload_Click(object sender, EventArgs e)
        {
            this.loadTheme();
        }

        /// <summary>
        /// Brings the dialog forward first, then the window, so the window ends up active.
        /// </summary>
        public void notifyicon1_DoubleClick(object sender, EventArgs e)
        {
            mDialog.Activate();
            this.Activate();
        }

        /// <summary>
        /// Sets both the window size and the unscaled canvas size; the canvas bitmap itself is not
        /// recreated here.
        /// </summary>
        public void setSize(int width, int height)
        {
            Width = width;
            Height = height;
            canvasWidth = width;
            canvasHeight = height;
        }

        public void setSize(Size size)
        {
            setSize(size.Width, size.Height);
        }

        /// <summary>
        /// Places the dialog outside the scaled window on the side named by mDialog.side, centred
        /// along that edge and spacing pixels away from it. Example: "bottom", Left 100, Top 50,
        /// canvas 200×80 at scale 0.5, dialog 60 wide, spacing 4 gives Top 50 + 40 + 4 = 94 and
        /// Left 100 + round((100 − 60) / 2) = 120. An unknown side leaves the dialog where it is.
        /// </summary>
        public void adjustMessageDialogLocation()
        {
            switch (mDialog.side)
            {
                case "top":
                    mDialog.Top = Top - mDialog.dialogHeight - mDialog.spacing;
                    mDialog.Left = Left + (int)Math.Round((canvasWidth * scale - mDialog.dialogWidth) / 2.0);
                    break;

                case "right":
                    mDialog.Top = Top + (int)Math.Round((canvasHeight * scale - mDialog.dialogHeight) / 2.0);
                    mDialog.Left = Left + (int)Math.Round(canvasWidth * scale) + mDialog.spacing;
                    break;

                case "bottom":
                    mDialog.Top = Top + (int)Math.Round(canvasHeight * scale) + mDialog.spacing;
                    mDialog.Left = Left + (int)Math.Round((canvasWidth * scale - mDialog.dialogWidth) / 2.0);
                    break;

                case "left":
                    mDialog.Top = Top + (int)Math.Round((canvasHeight * scale - mDialog.dialogHeight) / 2.0);
                    mDialog.Left = Left - mDialog.dialogWidth - mDialog.spacing;
                    break;

                default:
                    break;
            }
        }
    }
}
