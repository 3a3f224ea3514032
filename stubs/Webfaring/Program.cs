using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Webfaring
{
    // ────────────────────────────────────────────────────────────────
    // A stand-in for the Webfaring browser and its silent installer, which
    // can't be had here, so that setup's jobs can be tried end to end.
    // ────────────────────────────────────────────────────────────────
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            // Without /S it is the browser: a real window that setup can open and close.
            if (Array.IndexOf(args, "/S") < 0)
            {
                Application.Run(new Form { Text = "Webfaring", Width = 900, Height = 600 });
                return 0;
            }
            try
            {
                bool all = Array.IndexOf(args, "/allusers") >= 0;
                // Setup passes /D= last and unquoted, so the folder runs to the end of the line.
                string line = Environment.CommandLine;
                int d = line.IndexOf(" /D=");
                string dir = d >= 0 ? line.Substring(d + 4).Trim()
                    : all ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Webfaring")
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "Programs", "Webfaring");
                Directory.CreateDirectory(dir);
                string exe = Path.Combine(dir, "Webfaring.exe");
                File.Copy(Assembly.GetExecutingAssembly().Location, exe, true);
                // The record setup's FindInstalledExe reads to find the copy.
                using (var k = (all ? Registry.LocalMachine : Registry.CurrentUser).CreateSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Webfaring"))
                {
                    k.SetValue("DisplayName", "Webfaring");
                    k.SetValue("DisplayIcon", "\"" + exe + "\",0");
                }
                return 0;
            }
            // Setup reports any non-zero exit code as a failed installation.
            catch { return 1; }
        }
    }
}
