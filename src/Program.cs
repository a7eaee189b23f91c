/*
 * With "--apply-update", only the update step runs and any failure is shown in a message box
 * before exit. Otherwise, unless "--skip-update" is passed, a startup update form runs first and
 * can end the process before the main window opens. Install can copy the running executable to the
 * installed path, and it writes an uninstall entry under the current user.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;

namespace FenbeRo
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length > 0 && args[0] == "--apply-update")
            {
                try { UpdateClient.Apply(args); }
                catch (Exception failure) { MessageBox.Show(failure.Message, "آسان دانلود"); }
                return;
            }
            Application.EnableVisualStyles();
            if (!args.Contains("--skip-update"))
            {
                using (var update = new StartupUpdate())
                {
                    Application.Run(update);
                    // When the update form asks to relaunch or exit, the main window is never
                    // shown.
                    if (update.Relaunching || update.ExitRequested) return;
                }
            }
            Application.Run(new Window(true));
        }

        internal static void Install(bool copy)
        {
            string target = ReleaseInfo.InstalledPath;
            if (copy) UpdateClient.ReplaceFile(Application.ExecutablePath, target);
            // CreateSubKey opens the key if it already exists, so repeated installs overwrite the
            // same values.
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\FenbeRo"))
            {
                key.SetValue("DisplayName", "آسان دانلود");
                key.SetValue("DisplayVersion", ReleaseInfo.Version);
                key.SetValue("DisplayIcon", target);
                key.SetValue("InstallLocation", Path.GetDirectoryName(target));
            }
        }
    }
}
