/*
 * Builds and runs the main download window: a navigation column, a stats row, a download panel, a
 * completed-files list and an ad row, all laid out in nested table panels. The start button checks
 * the link, resolves a target file inside the saved folder, saves the session through Saved and
 * awaits DownloadEngine.Run. Meanwhile a 500 ms timer copies the engine's counters and state into
 * the speed, progress and detail labels. UpdateTarget recomputes the destination and collapses the
 * folder row whenever the link or folder changes, but does nothing while a download runs. Finished
 * files go into Saved history and are redrawn by ReloadHistory, and closing during a download
 * first pauses the engine and waits for it to stop.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace FenbeRo {
 /// <summary>
 /// Main form. Its fields hold the controls that later methods update, the speed baseline
 /// (previous, previousTime) and the closing flag that the close handler and the start handler
 /// share.
 /// </summary>
 internal class Window:GlassForm {
 /// <summary>
 /// link is not placed in any layout below; it only carries the URL text, which paste and EditLink
 /// set, and its TextChanged event drives UpdateTarget.
 /// </summary>
 TextBox link=new TextBox(),destination=new TextBox(); GlassButton linkSummary; TableLayoutPanel downloadLayout,contentLayout; Control locationRow; Label fileSummary; ToolTip hints=new ToolTip();
 NumericUpDown connections=new NumericUpDown(); GlassButton start,pause,browse,folder,theme,paste; ListView history=new ListView(); Saved saved=new Saved(); Label status,speed,detail,count,total,emptyHint;
 /// <summary>
 /// previous and previousTime are the byte count and time of the last refresh; RefreshDownload
 /// divides their differences to get the speed.
 /// </summary>
 GlassProgress progress=new GlassProgress(); DownloadEngine engine=new DownloadEngine(); System.Windows.Forms.Timer timer=new System.Windows.Forms.Timer(); long previous; DateTime previousTime=DateTime.UtcNow;
 /// <summary>
 /// Session file path, under the local application data folder unless the internal constructor is
 /// given another path.
 /// </summary>
 string currentUrl,currentTarget; int currentConnections; bool closing,dark; string settings=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"FenbeRo","session.json");
 public Window(bool restore):this(restore,null){}
 /// <summary>
 /// Builds the whole control tree, then optionally restores the saved session and starts the
 /// refresh timer; a non-null settingsPath replaces the default session file.
 /// </summary>
 internal Window(bool restore,string settingsPath){
  if(settingsPath!=null){settings=settingsPath;}
  // Client size is capped at 1100x900 but kept 24 px inside the primary screen's working area; for
  // example, a 1366x728 working area gives 1100x704.
  Text="آسان دانلود"; var available=Screen.PrimaryScreen.WorkingArea; ClientSize=new Size(Math.Min(1100,available.Width-24),Math.Min(900,available.Height-24));
  MinimumSize=new Size(Math.Min(1000,available.Width-24),Math.Min(870,available.Height-24));
  StartPosition=FormStartPosition.CenterScreen;
  Font=Brand.Font(12,FontStyle.Regular);
  AutoScaleMode=AutoScaleMode.Dpi;
  RightToLeft=RightToLeft.Yes;RightToLeftLayout=false;
  using(var icon=Assembly.GetExecutingAssembly().GetManifestResourceStream("Download.ico")){Icon=new Icon(icon);}
  // A fixed 220 px navigation column, with the center column taking the rest.
  TableLayoutPanel root=new TableLayoutPanel {Dock=DockStyle.Fill,ColumnCount=2,Padding=new Padding(18),Margin=Padding.Empty};
  root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,220)); root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100)); Controls.Add(root);
  GlassPanel nav=new GlassPanel {Dock=DockStyle.Fill,Padding=new Padding(16),Margin=new Padding(0,0,12,0)}; root.Controls.Add(nav,0,0);
  TableLayoutPanel navStack=new TableLayoutPanel {Dock=DockStyle.Fill,ColumnCount=1,RowCount=8,Margin=Padding.Empty};
  // Rows 0 to 4 hold the brand and four buttons, row 5 stretches as a gap, row 6 holds the theme
  // toggle and row 7 the version label.
  foreach(int h in new int[]{86,48,48,48,48}){navStack.RowStyles.Add(new RowStyle(SizeType.Absolute,h));}
  navStack.RowStyles.Add(new RowStyle(SizeType.Percent,100)); navStack.RowStyles.Add(new RowStyle(SizeType.Absolute,48)); navStack.RowStyles.Add(new RowStyle(SizeType.Absolute,64));
  nav.Controls.Add(navStack);
   TableLayoutPanel brandRow=new TableLayoutPanel {Dock=DockStyle.Fill,ColumnCount=2,RowCount=1};
   brandRow.RowStyles.Add(new RowStyle(SizeType.Percent,100));
   brandRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,56));
   brandRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
   brandRow.Controls.Add(new LogoView{Dock=DockStyle.Fill,Margin=new Padding(0,12,0,12)},0,0);
   brandRow.Controls.Add(new Label{Text="آسان دانلود",Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleCenter,Font=Brand.Font(9.0f,FontStyle.Bold),BackColor=Color.Transparent},1,0);
   navStack.Controls.Add(brandRow,0,0);
   GlassButton newDownload=Button("دانلود جدید"); newDownload.Dock=DockStyle.Fill; navStack.Controls.Add(newDownload,0,1);
   // Ignored while downloading, because the link must not change during a run.
   newDownload.Click+=delegate{if(!engine.Running){EditLink();}};
   GlassButton showHistory=Button("فایل‌های دریافت‌شده"); showHistory.Dock=DockStyle.Fill; navStack.Controls.Add(showHistory,0,2);
   showHistory.Click+=delegate{history.Focus();};
   folder=Button("پوشهٔ دانلودها"); folder.Dock=DockStyle.Fill; navStack.Controls.Add(folder,0,3);
   // Opens the saved folder in Explorer when it exists and otherwise asks for one; any launch
   // failure is shown in a message box instead of being thrown.
   folder.Click+=delegate{try{if(!string.IsNullOrEmpty(saved.Folder)&&Directory.Exists(saved.Folder)){Process.Start("explorer.exe","\""+saved.Folder+"\"");} else {ChooseFolder();}}catch(Exception unexpected){MessageBox.Show(unexpected.Message,Text);}};
   GlassButton setFolder=Button("تنظیم پوشه"); setFolder.Dock=DockStyle.Fill; navStack.Controls.Add(setFolder,0,4);
   setFolder.Click+=delegate{if(!engine.Running){ChooseFolder();}};
   theme=Button("تیره / روشن"); theme.Dock=DockStyle.Fill; navStack.Controls.Add(theme,0,6);
   theme.Click+=delegate{dark=!dark; PaintTheme(this); Invalidate(true);};
   Label version=new Label {Text="دانلود چندبخشی\nنسخهٔ ۱.۵",Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleCenter,BackColor=Color.Transparent,Font=Brand.Font(10,FontStyle.Regular)}; navStack.Controls.Add(version,0,7);
  TableLayoutPanel center=new TableLayoutPanel {Dock=DockStyle.Fill,ColumnCount=1,RowCount=6,Padding=new Padding(12,0,0,0),Margin=Padding.Empty}; contentLayout=center;
  // Center rows are header 70, stats 104, download panel 342 (shrunk to 292 by UpdateTarget once a
  // folder is set), a 16 px gap, the history list taking the remainder, and an 84 px ad row.
  foreach(int h in new int[]{70,104,342,16}){center.RowStyles.Add(new RowStyle(SizeType.Absolute,h));}
  center.RowStyles.Add(new RowStyle(SizeType.Percent,100)); center.RowStyles.Add(new RowStyle(SizeType.Absolute,84));
  root.Controls.Add(center,1,0);
   TableLayoutPanel top=new TableLayoutPanel {Dock=DockStyle.Fill,ColumnCount=2,RowCount=1};
   top.RowStyles.Add(new RowStyle(SizeType.Percent,100));
   top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
   top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,110));
    TableLayoutPanel titles=new TableLayoutPanel {Dock=DockStyle.Fill,ColumnCount=1,RowCount=2};
    titles.RowStyles.Add(new RowStyle(SizeType.Absolute,40));
    titles.RowStyles.Add(new RowStyle(SizeType.Percent,100));
    Label title=Label("همهٔ دانلودها، یک‌جا"); title.Font=Brand.Font(19,FontStyle.Bold); title.TextAlign=ContentAlignment.MiddleLeft; titles.Controls.Add(title,0,0);
    Label sub=Label("لینک را وارد کنید؛ بقیه‌اش با آسان دانلود."); sub.TextAlign=ContentAlignment.MiddleLeft; sub.Font=Brand.Font(10,FontStyle.Regular); titles.Controls.Add(sub,0,1);
    top.Controls.Add(titles,0,0);
    Label badge=Label("آمادهٔ دریافت"); badge.TextAlign=ContentAlignment.MiddleCenter; top.Controls.Add(badge,1,0); center.Controls.Add(top,0,0);
   TableLayoutPanel stats=new TableLayoutPanel {Dock=DockStyle.Fill,ColumnCount=3,RowCount=1,Margin=new Padding(0,8,0,14)};
    stats.RowStyles.Add(new RowStyle(SizeType.Percent,100));
    for(int i=0;i<3;i++){stats.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,33.333F));}
    // Stat returns the value label. Speed and total show Latin digits with units, so they are laid
    // out left-to-right.
    speed=Stat(stats,"سرعت دریافت","0 MB/s",0,Color.FromArgb(233,248,247)); speed.RightToLeft=RightToLeft.No;
    count=Stat(stats,"فایل‌های کامل‌شده","۰",1,Color.FromArgb(243,235,253));
    total=Stat(stats,"حجم دریافت‌شده","0 MB",2,Color.FromArgb(255,241,234)); total.RightToLeft=RightToLeft.No; center.Controls.Add(stats,0,1);
   GlassPanel work=new GlassPanel {Dock=DockStyle.Fill,Padding=new Padding(20),Margin=Padding.Empty}; center.Controls.Add(work,0,2);
   TableLayoutPanel workStack=new TableLayoutPanel {Dock=DockStyle.Fill,ColumnCount=1,RowCount=8,Margin=Padding.Empty}; downloadLayout=workStack;
   // Row 3, the folder picker, is 50 px here, and UpdateTarget collapses it to 0 once a folder is
   // saved.
   foreach(int h in new int[]{24,50,24,50,60,20,32,30}){workStack.RowStyles.Add(new RowStyle(SizeType.Absolute,h));}
   work.Controls.Add(workStack);
   workStack.Controls.Add(Label("لینک مستقیم فایل"),0,0);
   TableLayoutPanel linkRow=new TableLayoutPanel {Dock=DockStyle.Fill,ColumnCount=2,RowCount=1,Margin=Padding.Empty};linkRow.RowStyles.Add(new RowStyle(SizeType.Percent,100));linkRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));linkRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,132));
   link.RightToLeft=RightToLeft.No;link.Font=Brand.Font(12,FontStyle.Regular);link.AccessibleName="لینک دانلود";
   linkSummary=new GlassButton{Dock=DockStyle.Fill,Text="افزودن لینک دانلود…",RightToLeft=RightToLeft.No,Margin=new Padding(0,2,6,4),AccessibleName="نمایش و ویرایش لینک کامل"};linkRow.Controls.Add(linkSummary,0,0);
   linkSummary.Click+=delegate{EditLink();};
   paste=Button("چسباندن لینک");paste.Dock=DockStyle.Fill;linkRow.Controls.Add(paste,1,0);workStack.Controls.Add(linkRow,0,1);
   // Pasted text is trimmed before it goes into link, which triggers UpdateTarget through
   // TextChanged; clipboard errors are shown in a message box.
   paste.Click+=delegate{try{if(Clipboard.ContainsText()){link.Text=Clipboard.GetText().Trim();linkSummary.Focus();}else{MessageBox.Show("کلیپ‌بورد متنی ندارد.",Text);}}catch(Exception ex){MessageBox.Show(ex.Message,Text);}};
   link.TextChanged+=delegate{UpdateTarget();};
   fileSummary=Label("ابتدا پوشهٔ دانلود را انتخاب کنید");workStack.Controls.Add(fileSummary,0,2);
   TableLayoutPanel locationRow=new TableLayoutPanel {Dock=DockStyle.Fill,ColumnCount=2,RowCount=1,Margin=Padding.Empty};locationRow.RowStyles.Add(new RowStyle(SizeType.Percent,100));locationRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));locationRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,132));
   destination.ReadOnly=true;destination.RightToLeft=RightToLeft.No;destination.AccessibleName="مسیر فایل";locationRow.Controls.Add(Input(destination),0,0);
   browse=Button("انتخاب پوشه");browse.Dock=DockStyle.Fill;locationRow.Controls.Add(browse,1,0);workStack.Controls.Add(locationRow,0,3);
   browse.Click+=delegate{ChooseFolder();};
   this.locationRow=locationRow;
   FlowLayoutPanel actions=new FlowLayoutPanel {Dock=DockStyle.Fill,FlowDirection=FlowDirection.RightToLeft,WrapContents=false,Padding=new Padding(0,8,0,0)};
    start=Button("شروع دانلود");start.Primary=true;start.Width=180;pause=Button("توقف");pause.Enabled=false;
    // Connections are limited to 1 through 16 and start at 8. The restore path clamps saved values
    // into the same range, because a NumericUpDown rejects values outside Minimum and Maximum.
    connections.Minimum=1;connections.Maximum=16;connections.Value=8;connections.Width=64;connections.AccessibleName="تعداد اتصال هم‌زمان";connections.Margin=new Padding(16,10,4,0);
    actions.Controls.Add(start);actions.Controls.Add(pause);actions.Controls.Add(connections);actions.Controls.Add(new Label{Text="اتصال هم‌زمان",AutoSize=true,Padding=new Padding(0,11,0,0),BackColor=Color.Transparent});workStack.Controls.Add(actions,0,4);
    // Returns at once if a run is active, then accepts only absolute http or https links.
    start.Click+=async delegate{if(engine.Running){return;}Uri parsed;string rawUrl=link.Text.Trim();if(!Uri.TryCreate(rawUrl,UriKind.Absolute,out parsed)||(parsed.Scheme!="http"&&parsed.Scheme!="https")){MessageBox.Show("لینک مستقیم معتبر وارد کنید.",Text);return;}
     // With no folder saved, the picker opens and cancelling it aborts. UpdateTarget then
     // recomputes destination from the current link and folder.
     if(string.IsNullOrEmpty(saved.Folder)&&!ChooseFolder()){return;}UpdateTarget();
     // The resolved path must not exist yet, so a file already on disk is never written over; its
     // parent directory is created if needed.
     try{string target=Path.GetFullPath(destination.Text);if(File.Exists(target)){MessageBox.Show("این فایل وجود دارد؛ نام تازه‌ای انتخاب کنید.",Text);return;}Directory.CreateDirectory(Path.GetDirectoryName(target));
     currentUrl=rawUrl;currentTarget=target;currentConnections=(int)connections.Value;
     // The session is saved before the run so the link, target and connection count survive a
     // restart.
     saved.Url=rawUrl;saved.Target=target;saved.Connections=currentConnections;saved.Save(settings);
     // Resetting the baseline stops the first speed sample from subtracting an earlier download's
     // byte count.
     previous=0;previousTime=DateTime.UtcNow;
     // Inputs stay locked until the finally block, and only pause stays enabled.
     link.Enabled=linkSummary.Enabled=paste.Enabled=connections.Enabled=browse.Enabled=start.Enabled=false;pause.Enabled=true;
     // The await keeps the window responsive, and the rest of the handler resumes on the UI
     // thread.
     await engine.Run(rawUrl,target,currentConnections);
     // A file is added to history only when the engine reports no error and the target exists. The
     // error box is skipped when the run ended because the window is closing.
     if(engine.Error==null&&File.Exists(target)){saved.Complete(target);saved.Save(settings);ReloadHistory();}if(!closing&&engine.Error!=null){MessageBox.Show(engine.Error,"مشکل دانلود",MessageBoxButtons.OK,MessageBoxIcon.Warning);}}
     catch(Exception unexpected){MessageBox.Show(unexpected.Message,Text);}finally{link.Enabled=linkSummary.Enabled=paste.Enabled=connections.Enabled=browse.Enabled=start.Enabled=true;pause.Enabled=false;RefreshDownload();}};
    // Pause only asks the engine to stop. The button is disabled at once so it cannot be pressed
    // twice, and the start handler's finally block restores the controls when Run returns.
    pause.Click+=delegate{engine.Pause();pause.Enabled=false;status.Text="در حال توقف…";};
    // A Maximum of 1000 lets progress move in tenths of a percent.
    progress.Dock=DockStyle.Fill;progress.Maximum=1000;progress.Margin=Padding.Empty;workStack.Controls.Add(progress,0,5);
    status=Label("برای شروع، لینک فایل را وارد کنید.");workStack.Controls.Add(status,0,6);
     detail=Label("تا ۱۶ اتصال • توقف و ادامهٔ دانلود"); detail.Font=Brand.Font(10,FontStyle.Regular); detail.RightToLeft=RightToLeft.No; detail.TextAlign=ContentAlignment.MiddleRight; workStack.Controls.Add(detail,0,7);
   GlassPanel hist=new GlassPanel {Dock=DockStyle.Fill,Padding=new Padding(20,12,20,14),Margin=Padding.Empty}; center.Controls.Add(hist,0,4);
   TableLayoutPanel histStack=new TableLayoutPanel {Dock=DockStyle.Fill,ColumnCount=1,RowCount=2};histStack.RowStyles.Add(new RowStyle(SizeType.Absolute,38));histStack.RowStyles.Add(new RowStyle(SizeType.Percent,100));hist.Controls.Add(histStack);
   Label hTitle=Label("دانلودهای کامل‌شده     •     کلیک: باز کردن فایل     /     راست‌کلیک: نمایش در پوشه"); hTitle.Font=Brand.Font(12,FontStyle.Bold); histStack.Controls.Add(hTitle,0,0);
   history.Dock=DockStyle.Fill;history.View=View.Details;history.BorderStyle=BorderStyle.None;history.FullRowSelect=true;history.MultiSelect=false;history.HideSelection=false;history.AccessibleName="دانلودهای کامل‌شده";history.RightToLeft=RightToLeft.No;history.OwnerDraw=true;history.Columns.Add("نام فایل",330);history.Columns.Add("حجم",110);history.Columns.Add("زمان دانلود",190);
   // emptyHint sits on top of the list in the same host; ReloadHistory hides it once any entry
   // exists.
   Panel displayHost=new Panel {Dock=DockStyle.Fill}; displayHost.Controls.Add(history); emptyHint=Label("هنوز فایلی دریافت نشده\nاولین دانلود کامل‌شده اینجا نمایش داده می‌شود."); emptyHint.TextAlign=ContentAlignment.MiddleCenter;emptyHint.Dock=DockStyle.Fill;displayHost.Controls.Add(emptyHint);emptyHint.BringToFront();histStack.Controls.Add(displayHost,0,1);
   // The list is owner-drawn so the header and row colors follow the theme.
   history.DrawColumnHeader+=delegate(object sender,DrawListViewColumnHeaderEventArgs e){using(SolidBrush brush=new SolidBrush(dark?Color.FromArgb(39,55,73):Color.FromArgb(244,245,250))){e.Graphics.FillRectangle(brush,e.Bounds);}
    TextRenderer.DrawText(e.Graphics,e.Header.Text,Brand.Font(10,FontStyle.Regular),e.Bounds,history.ForeColor,TextFormatFlags.Right|TextFormatFlags.VerticalCenter);};
   // DrawDefault is off for items, so the subitem handler paints every cell of a row, including
   // the first column.
   history.DrawItem+=delegate(object sender,DrawListViewItemEventArgs e){e.DrawDefault=false;};
   // Selected rows get a highlight that depends on the theme. The name column is left-aligned and
   // the others right-aligned, with an ellipsis on overflow.
   history.DrawSubItem+=delegate(object sender,DrawListViewSubItemEventArgs e){using(SolidBrush brush=new SolidBrush(e.Item.Selected?(dark?Color.FromArgb(68,55,110):Color.FromArgb(238,229,253)):history.BackColor)){e.Graphics.FillRectangle(brush,e.Bounds);}
    TextRenderer.DrawText(e.Graphics,e.SubItem.Text,history.Font,e.Bounds,history.ForeColor,TextFormatFlags.VerticalCenter|TextFormatFlags.EndEllipsis|(e.ColumnIndex==0?TextFormatFlags.Left:TextFormatFlags.Right));};
    ContextMenuStrip historyMenu=new ContextMenuStrip {Font=Brand.Font(12,FontStyle.Regular),RightToLeft=RightToLeft.Yes};
    historyMenu.Items.Add("باز کردن فایل",null,delegate{OpenCompleted(false);});
    historyMenu.Items.Add("نمایش در پوشه",null,delegate{OpenCompleted(true);});
    history.ContextMenuStrip=historyMenu;
    // Any mouse button selects the row under the pointer, so a right-click targets that row.
    // Clicking empty space clears the selection, which makes the Opening handler cancel the menu.
    history.MouseDown+=delegate(object sender,MouseEventArgs e){ListViewHitTestInfo point=history.HitTest(e.Location);if(point.Item!=null){point.Item.Selected=true;} else {history.SelectedItems.Clear();}};
    history.MouseClick+=delegate(object sender,MouseEventArgs e){if(e.Button==MouseButtons.Left&&history.HitTest(e.Location).Item!=null){OpenCompleted(false);}};
    history.KeyDown+=delegate(object sender,KeyEventArgs e){if(e.KeyCode==Keys.Enter){OpenCompleted(false);e.Handled=true;}};
    historyMenu.Opening+=delegate(object sender,System.ComponentModel.CancelEventArgs e){e.Cancel=history.SelectedItems.Count==0;};
    // The argument is true only when restoring with the default session path.
    center.Controls.Add(new AdPlacement(restore && settingsPath==null){Margin=new Padding(0,10,0,0)},0,5);
    // Runs after every control exists, so the recursive paint reaches the whole tree.
    dark=false; PaintTheme(this);
   Shown+=delegate{Brand.Cue(destination,"ابتدا پوشهٔ دانلود را انتخاب کنید");UpdateTarget();};
   // Any restore failure is caught and reported in the status label. Saved connections are clamped
   // to 1 through 16 before being assigned.
   if(restore){try{saved=Saved.Load(settings);link.Text=saved.Url;connections.Value=Math.Max(1,Math.Min(16,saved.Connections));UpdateTarget();ReloadHistory();}catch{status.Text="تنظیمات قبلی خوانده نشد؛ پوشه را دوباره انتخاب کنید.";}}
   // Polls the engine twice a second. RefreshDownload's speed uses the real elapsed time, not this
   // interval.
   timer.Interval=500; timer.Tick+=delegate{RefreshDownload(); }; timer.Start();
   // While a download runs, the first close is cancelled, the engine is paused and the form is
   // disabled. The handler checks every 100 ms until Running is false, then calls Close again,
   // which now goes through. closing also silences the start handler's error box.
   FormClosing+=async delegate(object sender,FormClosingEventArgs e){if(engine.Running&&!closing){e.Cancel=true;closing=true;engine.Pause();Enabled=false;while(engine.Running){await Task.Delay(100);}Close();}};
 }
 /// <summary>
 /// Wraps a borderless text box in a rounded GlassPanel, which draws the visible frame.
 /// </summary>
 Control Input(TextBox box){GlassPanel row=new GlassPanel{Dock=DockStyle.Fill,Radius=12,Padding=new Padding(12,6,12,5),Margin=new Padding(0,2,6,4)};box.BorderStyle=BorderStyle.None;box.Dock=DockStyle.Fill;row.Controls.Add(box);return row;}
 /// <summary>
 /// Builds a tinted card in the given column with the value above its caption, split 65/35, and
 /// returns the value label so callers can update it later.
 /// </summary>
 Label Stat(TableLayoutPanel host,string title,string value,int column,Color tint){GlassPanel card=new GlassPanel{Dock=DockStyle.Fill,Radius=14,Padding=new Padding(14,3,14,3),Margin=new Padding(6,0,6,0),Tint=tint};TableLayoutPanel stack=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=2};stack.RowStyles.Add(new RowStyle(SizeType.Percent,65));stack.RowStyles.Add(new RowStyle(SizeType.Percent,35));Label number=Label(value);number.Font=Brand.Font(20,FontStyle.Bold);number.TextAlign=ContentAlignment.MiddleCenter;stack.Controls.Add(number,0,0);Label caption=Label(title);caption.Font=Brand.Font(9,FontStyle.Regular);caption.TextAlign=ContentAlignment.MiddleCenter;stack.Controls.Add(caption,0,1);card.Controls.Add(stack);host.Controls.Add(card,column,0);return number;}
 Label Label(string text){return new Label{Text=text,Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft,AutoEllipsis=true,BackColor=Color.Transparent,Margin=Padding.Empty,Font=Brand.Font(10,FontStyle.Regular)};}
 GlassButton Button(string text){return new GlassButton{Text=text,Height=44,Width=110,Margin=new Padding(4,4,4,4)};}
 /// <summary>
 /// Applies the theme recursively. It sets GlassDark and the fore color of every control, gives
 /// input controls a solid back color and panels, labels and the logo a transparent one, sets the
 /// Dark flag on glass controls, then invalidates each control.
 /// </summary>
 void PaintTheme(Control root){GlassDark=dark;root.ForeColor=dark?Color.FromArgb(233,235,250):Color.FromArgb(45,40,63);
  if(root is TextBox||root is NumericUpDown||root is ListView){root.BackColor=dark?Color.FromArgb(33,38,59):Color.FromArgb(253,253,255);}
  else if(root is Panel||root is Label||root is LogoView){root.BackColor=Color.Transparent;}
  if(root is GlassPanel){((GlassPanel)root).Dark=dark;} if(root is GlassButton){((GlassButton)root).Dark=dark;} if(root is GlassProgress){((GlassProgress)root).Dark=dark;}
  foreach(Control child in root.Controls){PaintTheme(child);} root.Invalidate();}
 /// <summary>
 /// Returns early while running, so the destination shown stays the file being written.
 /// </summary>
 void UpdateTarget(){if(engine.Running){return;}Uri parsed;string raw=link.Text.Trim();bool valid=Uri.TryCreate(raw,UriKind.Absolute,out parsed)&&(parsed.Scheme=="http"||parsed.Scheme=="https");
  // If TargetFor throws, only the folder is shown. For a valid link, the summary button shows the
  // host plus DownloadEngine.FileName of the link.
  try{destination.Text=valid?saved.TargetFor(raw):(saved.Folder??"");}catch{destination.Text=saved.Folder??"";}linkSummary.Text=valid?parsed.Host+" / "+DownloadEngine.FileName(raw):(string.IsNullOrEmpty(raw)?"افزودن لینک دانلود…":"نمایش و ویرایش لینک…");
  bool hasFolder=!string.IsNullOrEmpty(saved.Folder);
  // Once a folder is saved, the picker row is hidden. Its row (50 px) and the download panel (342
  // to 292 px) both shrink by the same 50 px, so the panels below move up.
  locationRow.Visible=!hasFolder;
  downloadLayout.RowStyles[3].Height=hasFolder?0:50;
  contentLayout.RowStyles[2].Height=hasFolder?292:342;
  fileSummary.Text=hasFolder?(valid?"فایل: "+Path.GetFileName(destination.Text):"پوشهٔ دانلود آماده است؛ لینک را بچسبانید."):"ابتدا پوشهٔ دانلود را انتخاب کنید";
  // The tooltip on the file summary shows the full folder path.
  hints.SetToolTip(fileSummary,hasFolder?saved.Folder:"");
 }
 /// <summary>
 /// Shows the full link in a modal multiline editor. On OK the trimmed text replaces link, which
 /// fires UpdateTarget, and the using block disposes the dialog.
 /// </summary>
 void EditLink(){using(Form dialog=new Form{Text="لینک کامل دانلود",Size=new Size(720,260),MinimumSize=new Size(520,240),StartPosition=FormStartPosition.CenterParent,Font=Brand.Font(12,FontStyle.Regular),RightToLeft=RightToLeft.Yes,MinimizeBox=false,MaximizeBox=false}){
 TextBox box=new TextBox{Text=link.Text,Multiline=true,ScrollBars=ScrollBars.Vertical,RightToLeft=RightToLeft.No,Dock=DockStyle.Fill,AccessibleName="لینک کامل دانلود"};TableLayoutPanel stack=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(18),RowCount=3,ColumnCount=1};stack.RowStyles.Add(new RowStyle(SizeType.Absolute,28));stack.RowStyles.Add(new RowStyle(SizeType.Percent,100));stack.RowStyles.Add(new RowStyle(SizeType.Absolute,48));stack.Controls.Add(Label("لینک کامل را ببینید یا ویرایش کنید"),0,0);stack.Controls.Add(box,0,1);GlassButton ok=new GlassButton{Text="تأیید لینک",Dock=DockStyle.Right,Width=130,DialogResult=DialogResult.OK,Primary=true};stack.Controls.Add(ok,0,2);dialog.Controls.Add(stack);dialog.AcceptButton=ok;if(dialog.ShowDialog(this)==DialogResult.OK){link.Text=box.Text.Trim();}}}
 /// <summary>
 /// Rebuilds the list from saved.History and tags each row with its CompletedFile for
 /// OpenCompleted. Sizes are bytes over 1048576, so 5242880 shows as 5.00 MB. The count and total
 /// cards are recomputed from the same list.
 /// </summary>
 void ReloadHistory(){history.BeginUpdate();history.Items.Clear();foreach(CompletedFile item in saved.History){ListViewItem row=new ListViewItem(Path.GetFileName(item.Path));row.SubItems.Add((item.Size/1048576.0).ToString("0.00")+" MB");row.SubItems.Add(item.Finished.ToLocalTime().ToString("yyyy/MM/dd HH:mm"));row.Tag=item;row.ToolTipText=item.Path;history.Items.Add(row);}history.ShowItemToolTips=true;history.EndUpdate();emptyHint.Visible=history.Items.Count==0;count.Text=saved.History.Count.ToString();long sum=0;foreach(CompletedFile item in saved.History){sum+=item.Size;}total.Text=(sum/1048576.0).ToString("0.0")+" MB";}
 /// <summary>
 /// Uses only the first selected row. A missing file is reported with its path; reveal opens
 /// Explorer with that file selected, and otherwise the shell opens the file with its associated
 /// program.
 /// </summary>
 void OpenCompleted(bool reveal){if(history.SelectedItems.Count==0){return;}CompletedFile item=(CompletedFile)history.SelectedItems[0].Tag;try{if(!File.Exists(item.Path)){MessageBox.Show("فایل جابه‌جا یا حذف شده است:\n"+item.Path,Text);return;}if(reveal){Process.Start("explorer.exe","/select,\""+item.Path+"\"");}else{Process.Start(new ProcessStartInfo(item.Path){UseShellExecute=true});}}catch(Exception unexpected){MessageBox.Show(unexpected.Message,Text);}}
 /// <summary>
 /// Starts in the saved folder or the user's Downloads folder. Returns true only when a folder is
 /// picked and saved, and false on cancel or a save error.
 /// </summary>
 bool ChooseFolder(){using(FolderBrowserDialog picker=new FolderBrowserDialog{Description="پوشهٔ ذخیرهٔ همهٔ دانلودها را انتخاب کنید",SelectedPath=(saved.Folder??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),"Downloads"))}){if(picker.ShowDialog()!=DialogResult.OK){return false;}try{saved.Folder=picker.SelectedPath;saved.Save(settings);UpdateTarget();return true;}catch(Exception unexpected){MessageBox.Show(unexpected.Message,Text);return false;}}}
  /// <summary>
  /// Before the engine has state, only the status text is shown, and only while running.
  /// </summary>
  void RefreshDownload(){if(engine.State==null){if(engine.Running){status.Text=engine.Status;}return;}
  // Speed is bytes since the last tick divided by the seconds elapsed, so 10 MB then 12.5 MB half
  // a second later gives 5.00 MB/s. A negative difference counts as zero, and the 64-bit counter
  // is read atomically with Interlocked.Read.
  long received=Interlocked.Read(ref engine.Received);double seconds=(DateTime.UtcNow-previousTime).TotalSeconds;double rate=seconds>0?Math.Max(0,received-previous)/seconds:0;speed.Text=(engine.Running?(rate/1048576.0).ToString("0.00")+" MB/s":"0 MB/s");previous=received;previousTime=DateTime.UtcNow;
  // A known size gives a per-mille bar: 300 of 1200 bytes sets 250, capped at 1000. An unknown
  // size (0 or less) shows a marquee while running.
  long size=engine.State.Size;progress.Style=size>0?ProgressBarStyle.Continuous:(engine.Running?ProgressBarStyle.Marquee:ProgressBarStyle.Continuous);if(size>0){progress.Value=(int)Math.Min(1000,received*1000.0/size);}progress.Invalidate();status.Text=engine.Status;
  // Remaining time is bytes left divided by the current rate, capped at 8.64E6 seconds; 60 MB left
  // at 2 MB/s shows 00:00:30, and the format holds hours, minutes and seconds only. After a run,
  // the start button's text depends on whether currentTarget now exists.
  detail.Text=(received/1048576.0).ToString("0.0")+" MB"+(size>0?" / "+(size/1048576.0).ToString("0.0")+" MB":"")+(engine.Running&&size>0&&rate>0?"   •   حدود "+TimeSpan.FromSeconds(Math.Min(8.64E6,Math.Max(0,size-received)/rate)).ToString("hh\\:mm\\:ss")+" باقی‌مانده":"");if(!engine.Running){start.Text=File.Exists(currentTarget??"")?"دانلود تازه":"شروع / ادامه";}}
 }
}
