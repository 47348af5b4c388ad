using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;

namespace PelreRio
{
    static class ClientProgram
    {
        // Install folder; the working copy runs from its "run" subfolder.
        public static readonly string Root = @"C:\belrolor Tech Support App";

        static string UserTemp;
        static Mutex appMutex;

        [DllImport("user32.dll")]
        static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        [DllImport("user32.dll")]
        static extern bool IsIconic(IntPtr hWnd);

        // Time from this process' OS start to Main.
        public static string LaunchSeconds = "";

        [STAThread]
        static int Main(string[] args)
        {
            // The self-test returns before logging and before the single-instance lock, so it can
            // run beside a live copy.
            if (args.Length == 1 && args[0] == "--check")
                return Check() ? 0 : 1;

            SendLog.Line("start " + Application.ProductVersion);
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
                SendLog.Line("crash " + e.ExceptionObject);
            // A second copy exits with 0 after focusing the first one.
            if (!OnlyOne()) return 0;

            string work = Path.Combine(Root, "run");
            // Point TEMP and TMP inside the work folder.
            UserTemp = Path.GetTempPath();
            // UserTemp is read before TEMP is redirected, so Cleanup writes its script outside the
            // folder that script deletes.
            string codeTemp = Path.Combine(work, "temp");
            Directory.CreateDirectory(codeTemp);
            Environment.SetEnvironmentVariable("TEMP", codeTemp);
            Environment.SetEnvironmentVariable("TMP", codeTemp);

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.SetHighDpiMode(HighDpiMode.SystemAware);
            Application.ThreadException += (s, e) =>
                SendLog.Line("error " + e.Exception.Message);

            LaunchSeconds = UpSeconds(
                Process.GetCurrentProcess().StartTime, DateTime.Now).ToString();
            SendLog.Line("launch " + LaunchSeconds + "s");
            SendLog.Line("run");
            Application.Run(new ClientForm(
                Environment.ProcessPath,
                work));
            return 0;
        }

        public static bool MayDeleteDownload(string file)
        {
            if (string.IsNullOrEmpty(file)) return false;
            string full;
            // A malformed path is never deletable.
            try { full = Path.GetFullPath(file); }
            catch { return false; }
            if (!full.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return false;
            string dir = Path.GetDirectoryName(full) ?? "";
            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            // Mono reports no Windows folder; there C:\Windows stands for it.
            if (windows.Length == 0) windows = Path.GetDirectoryName(Path.GetFullPath(@"C:\Windows\x"));
            // Files anywhere under the Windows folder are never deletable.
            if (dir.StartsWith(windows, StringComparison.OrdinalIgnoreCase)) return false;
            // Running copy inside install folder is safe, not a download file.
            string safe = Path.GetFullPath(Path.Combine(Root, "run"));
            if (full.StartsWith(safe, StringComparison.OrdinalIgnoreCase)) return false;
            return true;
        }

        // Self-test run by --check.
        public static bool Check()
        {
            if (MayDeleteDownload(@"C:\Windows\System32\notepad.exe")) return false;
            if (!MayDeleteDownload(
                    @"C:\Users\someone\Downloads\AiTechnicianClient.exe")) return false;
            if (MayDeleteDownload(Path.Combine(Root, "run", "AiTechnicianClient.exe")))
                return false;
            if (MayDeleteDownload(@"C:\Users\someone\Downloads\notes.txt")) return false;
            // The test fails if any embedded resource name contains "passcode".
            foreach (string n in typeof(ClientProgram).Assembly.GetManifestResourceNames())
                if (n.IndexOf("passcode", StringComparison.OrdinalIgnoreCase) >= 0)
                    return false;
            if (!RustDeskSide.Check()) return false;

            Color card = Color.FromArgb(13, 27, 42);
            // A transparent pixel becomes the card colour, black becomes white, a colour stays the
            // same but fully opaque, and white becomes the card colour.
            if (ClientForm.LogoPixel(Color.FromArgb(0, 0, 0, 0), card).ToArgb()
                    != card.ToArgb())
                return false;
            if (ClientForm.LogoPixel(Color.Black, card).ToArgb()
                    != Color.White.ToArgb())
                return false;
            if (ClientForm.LogoPixel(Color.FromArgb(47, 153, 52), card).ToArgb()
                    != Color.FromArgb(255, 47, 153, 52).ToArgb())
                return false;
            if (ClientForm.LogoPixel(Color.White, card).ToArgb() != card.ToArgb())
                return false;

            if (!ClientForm.UseScreen(true) || ClientForm.UseScreen(false))
                return false;

            if (!RunWindow(true) || RunWindow(false)) return false;
            // A hidden form must end up visible and not left TopMost.
            using (Form fresh = new Form { ShowInTaskbar = false, Opacity = 0, Width = 1, Height = 1 })
            {
                fresh.CreateControl();
                fresh.Hide();
                ClientForm.BringFront(fresh);
                if (!fresh.Visible || fresh.TopMost) return false;
            }
            // A minimized form must come back to Normal and not be left TopMost.
            using (Form running = new Form { ShowInTaskbar = false, Opacity = 0, Width = 1, Height = 1 })
            {
                running.Show();
                running.WindowState = FormWindowState.Minimized;
                ClientForm.BringFront(running);
                if (running.WindowState != FormWindowState.Normal || running.TopMost)
                    return false;
            }

            // Uptime: whole seconds, zero when < 0 or >= 100000.
            DateTime start = new DateTime(2026, 10, 22, 14, 0, 0);
            if (UpSeconds(start, start.AddSeconds(23)) != 23) return false;
            if (UpSeconds(start, start.AddSeconds(-1)) != 0) return false;
            if (UpSeconds(start, start.AddSeconds(100000)) != 0) return false;
            if (FailStatus("canceled", 2, "480")
                    != "canceled\nThis window 2s. Launch 480s.")
                return false;
            if (FailStatus("canceled", 2, "")
                    != "canceled\nThis window 2s.") return false;
            return true;
        }

        // Whole seconds since process started; 0 on clock weirdness.
        public static int UpSeconds(DateTime start, DateTime now)
        {
            double s = (now - start).TotalSeconds;
            // The fraction is dropped, so 23.9 s gives 23. A negative span or one of 100000 s or
            // more gives 0.
            return s >= 0 && s < 100000 ? (int)s : 0;
        }

        public static string FailStatus(string error, int windowSeconds, string launchSeconds)
        {
            // ("canceled", 2, "480") gives "canceled\nThis window 2s. Launch 480s.". An empty
            // launch value leaves out the second sentence.
            string s = error + "\nThis window " + windowSeconds + "s.";
            if (!string.IsNullOrEmpty(launchSeconds))
                s += " Launch " + launchSeconds + "s.";
            return s;
        }

        /// <summary>
        /// The mutex's createdNew flag alone decides whether this copy opens its window.
        /// </summary>
        public static bool RunWindow(bool createdNew) { return createdNew; }

        static bool OnlyOne()
        {
            bool created;
            try
            {
                appMutex = new Mutex(true, @"Local\belrolor Tech Support App", out created);
            }
            catch (AbandonedMutexException)
            {
                // The previous holder exited without releasing the mutex. Ownership passes to this
                // process, so this copy runs.
                created = true;
            }
            if (RunWindow(created)) return true;

            // This copy is not the owner. It drops its handle before passing focus to the copy
            // that is running.
            ReleaseMutex();
            ShowRunning();
            SendLog.Line("already running");
            return false;
        }

        static void ReleaseMutex()
        {
            try { if (appMutex != null) appMutex.Dispose(); } catch { }
            appMutex = null;
        }

        // Restore and bring the other running instance's window to the front.
        static void ShowRunning()
        {
            int self = Process.GetCurrentProcess().Id;
            string exe = Path.GetFileNameWithoutExtension(
                Environment.ProcessPath ?? "");
            if (exe.Length == 0) return;
            foreach (Process p in Process.GetProcessesByName(exe))
            {
                // GetProcessesByName also returns this process.
                if (p.Id == self) continue;
                IntPtr w = p.MainWindowHandle;
                // A copy with no main window yet is skipped. The first copy that has a window gets
                // the focus.
                if (w == IntPtr.Zero) continue;
                // 9 restores a minimized window and 5 shows it in its current size.
                ShowWindow(w, IsIconic(w) ? 9 : 5);
                SetForegroundWindow(w);
                return;
            }
        }

        // Delete the work folder from a script outside it.
        public static void Cleanup(string work, string launchedFrom)
        {
            string full = Path.GetFullPath(work);
            string safeWork = Path.GetFullPath(Path.Combine(Root, "run"));
            // Only the fixed run folder is ever removed. Any other path is logged and left in
            // place.
            if (!string.Equals(full, safeWork, StringComparison.OrdinalIgnoreCase))
            {
                SendLog.Line("cleanup skipped");
                return;
            }
            SendLog.Line("cleanup");
            string script = Path.Combine(
                UserTemp, "aitech-" + Guid.NewGuid().ToString("N") + ".cmd");
            // The ping waits about two seconds so this process can exit and free its files before
            // rmdir runs. The script then deletes itself.
            File.WriteAllText(script,
                "@echo off\r\nping -n 3 127.0.0.1 >nul\r\nrmdir /s /q \"" + full +
                "\"\r\ndel /f /q \"%~f0\"\r\n");
            Process.Start(new ProcessStartInfo("cmd.exe", "/c \"" + script + "\"")
                { CreateNoWindow = true, UseShellExecute = false });
        }
    }
}
