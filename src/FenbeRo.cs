/*
 * Stores download settings and the completed-file history as JSON, picks a free target path for
 * each URL, and supplies a borderless window that paints its own background. Saved.Load fills in
 * defaults after reading, and Save writes through a temporary file. TargetFor reuses the stored
 * Target only to resume an unfinished ".mehrparts" folder; otherwise it numbers the name until it
 * is free. GlassForm owns a TitleBar, places it on every layout pass and tells it about each
 * resize.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace FenbeRo
{
    class CompletedFile
    {
        public string Path;
        public long Size;
        public DateTime Finished;
    }

    class Saved
    {
        public string Url;
        public string Target;
        public string Folder;
        public static Saved Load(string path)
        {
            var saved = new Saved();
            // A missing file, or JSON that deserializes to null, leaves a fresh instance with
            // Connections 8 and an empty History.
            if (File.Exists(path)) saved = new JavaScriptSerializer().Deserialize<Saved>(File.ReadAllText(path)) ?? saved;
            if (saved.History == null) saved.History = new List<CompletedFile>();
            // When Folder is empty but Target is set, Folder becomes Target's directory.
            if (string.IsNullOrEmpty(saved.Folder) && !string.IsNullOrEmpty(saved.Target)) saved.Folder = System.IO.Path.GetDirectoryName(saved.Target);
            return saved;
        }
        public void Save(string path)
        {
            // Writing the .tmp first means the real file is swapped in whole; File.Replace needs
            // an existing destination, so a first save uses Move instead.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, new JavaScriptSerializer().Serialize(this));
            if (File.Exists(path)) { File.Replace(tmp, path, null); return; }
            File.Move(tmp, path);
        }
        public string TargetFor(string url)
        {
            string name = DownloadEngine.FileName(url);
            // With no Folder, the bare file name comes back and is never checked for collisions.
            if (string.IsNullOrEmpty(Folder)) return name;
            // Resume case: same URL, Target in the current Folder, no finished file, but its
            // ".mehrparts" folder exists.
            if (Url == url && !string.IsNullOrEmpty(Target) && System.IO.Path.GetDirectoryName(Target) == Folder && !File.Exists(Target) && Directory.Exists(Target + ".mehrparts")) return Target;
            string candidate = System.IO.Path.Combine(Folder, name);
            int n = 1;
            // If "a.zip" or "a.zip.mehrparts" exists, this tries "a (1).zip", then "a (2).zip",
            // and so on.
            while (File.Exists(candidate) || Directory.Exists(candidate + ".mehrparts"))
            {
                candidate = System.IO.Path.Combine(Folder, System.IO.Path.GetFileNameWithoutExtension(name) + " (" + n + ")" + System.IO.Path.GetExtension(name));
                n++;
            }
            return candidate;
        }
        public void Complete(string path)
        {
            // Paths already in History, compared case-insensitively, are skipped; new entries go
            // first, so the newest comes first. FileInfo.Length throws if the file is gone.
            if (History.Exists(f => string.Equals(f.Path, path, StringComparison.OrdinalIgnoreCase))) return;
            History.Insert(0, new CompletedFile { Path = path, Size = new FileInfo(path).Length, Finished = DateTime.Now });
        }
        public int Connections = 8;
        public List<CompletedFile> History = new List<CompletedFile>();
    }

    class GlassForm : Form
    {
        public bool GlassDark;
        TitleBar titleBar;
        /// <summary>
        /// The top padding of 56 keeps docked content below the 44-pixel title bar placed at y=6.
        /// </summary>
        public GlassForm() { DoubleBuffered = true; ResizeRedraw = true; FormBorderStyle = FormBorderStyle.None; Padding = new Padding(2, 56, 2, 2); titleBar = new TitleBar(this); Controls.Add(titleBar); }
        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            // Width is clamped to at least 1 so a very narrow window still gives valid bounds.
            if (titleBar != null) { titleBar.Bounds = new Rectangle(8, 6, Math.Max(1, ClientSize.Width - 16), 44); titleBar.BringToFront(); titleBar.Invalidate(); }
        }
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            if (titleBar != null) titleBar.UpdateRestore();
        }
        internal void ToggleMaximized()
        {
            // Setting MaximizedBounds to the screen's working area keeps a maximized borderless
            // window off the taskbar.
            MaximizedBounds = Screen.FromControl(this).WorkingArea;
            WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
        }
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == 0x84 && WindowState == FormWindowState.Normal)
            {
                long v = m.LParam.ToInt64();
                // LParam packs screen x in the low 16 bits and y in the high 16; casting to short
                // keeps negative coordinates on monitors left of or above the primary one.
                Point p = PointToClient(new Point((short)(v & 0xffff), (short)((v >> 16) & 0xffff)));
                const int b = 7; bool l = p.X < b, r = p.X >= ClientSize.Width - b, t = p.Y < b, bo = p.Y >= ClientSize.Height - b;
                // Within 7 pixels of an edge, this returns a resize hit code. For example, x=3,
                // y=3 sets l and t and gives 13, the top-left corner. Other points fall through to
                // default handling.
                int h = l ? (t ? 13 : bo ? 16 : 10) : r ? (t ? 14 : bo ? 17 : 11) : t ? 12 : bo ? 15 : 0;
                if (h != 0) { m.Result = new IntPtr(h); return; }
            }
            base.WndProc(ref m);
        }
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            var g = e.Graphics; g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (var bg = new System.Drawing.Drawing2D.LinearGradientBrush(ClientRectangle, GlassDark ? Color.FromArgb(22, 25, 43) : Color.FromArgb(249, 249, 253), GlassDark ? Color.FromArgb(29, 32, 50) : Color.FromArgb(239, 242, 250), 40F)) g.FillRectangle(bg, ClientRectangle);
            // Each glow is a radial fade from colour c to fully transparent, half off-canvas at
            // the top-right and bottom-left.
            Glow(g, new Rectangle(Width - 440, -240, 640, 700), GlassDark ? Color.FromArgb(45, 120, 93, 198) : Color.FromArgb(45, 178, 147, 242));
            Glow(g, new Rectangle(-280, Height - 480, 680, 680), GlassDark ? Color.FromArgb(40, 57, 142, 157) : Color.FromArgb(32, 92, 192, 184));
        }
        void Glow(Graphics g, Rectangle r, Color c) { using (var p = new System.Drawing.Drawing2D.GraphicsPath()) { p.AddEllipse(r); using (var b = new System.Drawing.Drawing2D.PathGradientBrush(p)) { b.CenterColor = c; b.SurroundColors = new[] { Color.FromArgb(0, c) }; g.FillPath(b, p); } } }
    }
}
