using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace FenbeRo
{
    public class WindowTests
    {
        readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

        static readonly BlockingCollection<Action> Ui = StartUi();

        static BlockingCollection<Action> StartUi()
        {
            var queue = new BlockingCollection<Action>();
            var thread = new Thread(() => { foreach (var work in queue.GetConsumingEnumerable()) work(); }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA); thread.Start();
            return queue;
        }
        internal static void OnUi(Action work)
        {
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                Ui.Add(() => { try { work(); } catch (Exception e) { error = e; } done.Set(); });
                done.Wait();
            }
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }
        internal static void Run<T>(Func<T> create, Func<T, Task> act) where T : Form
        {
            OnUi(() =>
            {
                Exception error = null; var form = create();
                form.Shown += async delegate { try { await act(form); } catch (Exception e) { error = e; } form.Close(); };
                Application.Run(form);
                if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
            });
        }
        internal static IEnumerable<Control> All(Control root) { return root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c))); }
        internal static T Field<T>(object owner, string name) { return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner); }
        static GlassButton Button(Control root, string text) { return All(root).OfType<GlassButton>().Single(b => b.Text == text); }

        [Fact]
        public void OpensAndClosesAndReportsAnUnreadableSession()
        {
            string session = Path.Combine(folder, "session.json"); File.WriteAllText(session, "{not json");
            Run(() => new Window(true, session), async window => { await Task.Delay(100); Assert.StartsWith("تنظیمات قبلی خوانده نشد", Field<Label>(window, "status").Text); });
        }

        [Fact]
        public void RestoresTheSessionWithLocalTimesAndCounters()
        {
            Environment.SetEnvironmentVariable("TZ", "Asia/Tehran"); TimeZoneInfo.ClearCachedData();
            string session = Path.Combine(folder, "session.json"), first = Path.Combine(folder, "a.bin"), second = Path.Combine(folder, "b.bin");
            File.WriteAllBytes(first, new byte[1048576]); File.WriteAllBytes(second, new byte[524288]);
            var saved = new Saved { Folder = folder, Url = "http://127.0.0.1/c.zip", Connections = 5 };
            saved.Complete(first); saved.Complete(second);
            saved.History[0].Finished = new DateTime(2026, 3, 1, 10, 0, 0, DateTimeKind.Local);
            saved.Save(session);
            Run(() => new Window(true, session), async window =>
            {
                await Task.Yield();
                var rows = Field<ListView>(window, "history").Items.Cast<ListViewItem>().ToList();
                Assert.Equal(new[] { "b.bin", "a.bin" }, rows.Select(r => r.Text));
                Assert.Equal("2026/03/01 10:00", rows[0].SubItems[2].Text);
                Assert.Equal("2", Field<Label>(window, "count").Text);
                Assert.Equal("1.5 MB", Field<Label>(window, "total").Text);
                Assert.Equal(5, Field<NumericUpDown>(window, "connections").Value);
                Assert.Equal(Path.Combine(folder, "c.zip"), Field<TextBox>(window, "destination").Text);
            });
        }

        [Fact]
        public void DownloadsALinkIntoTheListOfCompletedFiles()
        {
            string session = Path.Combine(folder, "session.json");
            new Saved { Folder = folder }.Save(session);
            using (var server = new Server(new byte[200000]))
            {
                Run(() => new Window(true, session), async window =>
                {
                    Field<TextBox>(window, "link").Text = server.Address + "report.pdf";
                    Button(window, "شروع دانلود").PerformClick();
                    do await Task.Delay(50); while (Field<DownloadEngine>(window, "engine").Running);
                    Assert.Equal("report.pdf", Field<ListView>(window, "history").Items[0].Text);
                    Assert.Equal("1", Field<Label>(window, "count").Text);
                });
                Assert.Equal(200000, new FileInfo(Path.Combine(folder, "report.pdf")).Length);
                Assert.Single(Saved.Load(session).History);
            }
        }

        [Fact]
        public void ShowsTheFolderAndAFinishedFileInTheShell()
        {
            string bin = Directory.CreateDirectory(Path.Combine(folder, "bin")).FullName, log = Path.Combine(folder, "shown.txt"), session = Path.Combine(folder, "session.json"), file = Path.Combine(folder, "song.mp3");
            File.WriteAllText(Path.Combine(bin, "explorer.exe"), "#!/bin/sh\necho \"$*\" >> '" + log + "'\n");
            System.Diagnostics.Process.Start("chmod", "+x " + Path.Combine(bin, "explorer.exe")).WaitForExit();
            Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            File.WriteAllText(file, "x");
            var saved = new Saved { Folder = folder }; saved.Complete(file); saved.Save(session);
            Run(() => new Window(true, session), async window =>
            {
                Button(window, "پوشهٔ دانلودها").PerformClick();
                Field<ListView>(window, "history").Items[0].Selected = true;
                Field<ListView>(window, "history").ContextMenuStrip.Items[1].PerformClick();
                for (int i = 0; i < 100 && (!File.Exists(log) || File.ReadAllLines(log).Length < 2); i++) await Task.Delay(50);
            });
            Assert.Equal(new[] { folder, "/select," + file }, File.ReadAllLines(log).OrderBy(l => l.Length));
        }

        [Fact]
        public void SwitchesThemeAndDrivesTheWindowFromItsTitleBar()
        {
            Run(() => new Window(false, Path.Combine(folder, "session.json")), async window =>
            {
                await Task.Yield();
                Button(window, "تیره / روشن").PerformClick();
                Assert.True(window.GlassDark && All(window).OfType<GlassPanel>().All(p => p.Dark) && All(window).OfType<GlassButton>().All(b => b.Dark));
                Button(window, "تیره / روشن").PerformClick();
                Assert.False(window.GlassDark || All(window).OfType<GlassPanel>().Any(p => p.Dark));
                var bar = All(window).OfType<TitleBar>().Single();
                var click = typeof(Control).GetMethod("OnMouseClick", BindingFlags.NonPublic | BindingFlags.Instance);
                var bounds = typeof(Form).GetProperty("MaximizedBounds", BindingFlags.NonPublic | BindingFlags.Instance);
                click.Invoke(bar, new object[] { new MouseEventArgs(MouseButtons.Left, 1, bar.Width - 60, 20, 0) });
                Assert.Equal(Screen.FromControl(window).WorkingArea, bounds.GetValue(window));
                click.Invoke(bar, new object[] { new MouseEventArgs(MouseButtons.Left, 1, bar.Width - 20, 20, 0) });
                });
        }
    }
}
