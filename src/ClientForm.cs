using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PelreRio
{
    /// <summary>
    /// The customer's window: the support session's code on a dark card under the logo, a
    /// status line, what the technician's assistant says, and a Stop button.
    /// </summary>
    internal sealed class ClientForm : Form
    {
        private static readonly Color Card = Color.FromArgb(13, 27, 42);
        private static readonly Color Soft = Color.FromArgb(170, 180, 192); // the status line
        private const string Connected = "Connected. Keep this window open.";

        private readonly string exePath, work;
        private readonly Label code, status;
        private readonly TextBox says;
        private readonly DateTime opened = DateTime.Now;
        private RemoteSession session;

        public ClientForm(string exePath, string work)
        {
            this.exePath = exePath;
            this.work = work;
            Text = Brand.Title;
            BackColor = Brand.Bar;
            Font = new Font("Segoe UI", 10);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(520, 430);

            var card = new Panel { BackColor = Card, Bounds = new Rectangle(16, 16, 488, 216) };
            var logo = new PictureBox { Image = Logo(Card), SizeMode = PictureBoxSizeMode.Zoom, Bounds = new Rectangle(20, 20, 64, 64) };
            var title = new Label { Text = Brand.Title, ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 16), Bounds = new Rectangle(100, 20, 370, 32) };
            var hint = new Label { Text = "Tell the technician this code:", ForeColor = Soft, Bounds = new Rectangle(100, 56, 370, 24) };
            code = new Label { Text = "······", ForeColor = Color.White, Font = new Font("Consolas", 34, FontStyle.Bold), Bounds = new Rectangle(20, 96, 450, 64), TextAlign = ContentAlignment.MiddleCenter };
            status = new Label { Text = "Connecting...", ForeColor = Soft, Bounds = new Rectangle(20, 164, 450, 44), TextAlign = ContentAlignment.TopCenter };
            card.Controls.AddRange(new Control[] { logo, title, hint, code, status });

            says = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = Color.White, Bounds = new Rectangle(16, 244, 488, 118) };
            var stop = new Button { Text = "Stop", FlatStyle = FlatStyle.Flat, BackColor = Brand.Primary, ForeColor = Color.White, Bounds = new Rectangle(384, 376, 120, 38) };
            stop.FlatAppearance.BorderSize = 0;
            stop.Click += (s, e) => AiTools.Stop();
            Controls.AddRange(new Control[] { card, says, stop });
        }

        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            try
            {
                session = await RemoteSession.StartCustomer();
                code.Text = session.Code;
                status.Text = Connected;
                session.OnlineChanged += up => OnUi(() =>
                {
                    code.Text = up ? session.Code : "······";
                    status.Text = up ? Connected : "Reconnecting...";
                });
                session.OnMessage += Received;
                SendLog.Attach(session);
            }
            catch (Exception ex)
            {
                status.Text = ClientProgram.FailStatus(ex.Message,
                    ClientProgram.UpSeconds(opened, DateTime.Now), ClientProgram.LaunchSeconds);
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            AiTools.Stop();
            session?.Dispose();
            ClientProgram.Cleanup(work, exePath);
            base.OnFormClosed(e);
        }

        private void OnUi(Action action)
        {
            try { if (!IsDisposed) BeginInvoke(action); } catch (InvalidOperationException) { }
        }

        private static string Str(JsonElement message, string name)
            => message.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : "";

        // The technician's messages arrive on the session's thread.
        private void Received(JsonElement message)
        {
            string type = Str(message, "type");
            if (type == "command") Task.Run(() => Answer(message));
            else if (type == "aiSay") OnUi(() => says.AppendText(Str(message, "text") + Environment.NewLine));
            else if (type == "ended") OnUi(() => status.Text = "The call has ended: " + Str(message, "reason"));
        }

        // Runs one command off the UI thread and answers with its output, or with the error it threw.
        private async Task Answer(JsonElement message)
        {
            string id = Str(message, "id");
            var args = new Dictionary<string, string>();
            if (message.TryGetProperty("args", out var a) && a.ValueKind == JsonValueKind.Object)
                foreach (var p in a.EnumerateObject())
                    args[p.Name] = p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() : p.Value.ToString();
            Dictionary<string, object> reply;
            try
            {
                string output = await Run(Str(message, "op"), args);
                reply = new Dictionary<string, object> { { "type", "result" }, { "id", id }, { "output", output } };
            }
            catch (Exception ex)
            {
                SendLog.Line("command error " + ex.Message);
                reply = new Dictionary<string, object> { { "type", "error" }, { "id", id }, { "error", ex.Message } };
            }
            try { await session.Send(reply); } catch (Exception ex) { SendLog.Line("answer lost " + ex.Message); }
        }

        private async Task<string> Run(string op, Dictionary<string, string> args)
        {
            string Arg(string name) => args.TryGetValue(name, out var v) && v != null ? v : "";
            string lang = Arg("lang").Length > 0 ? Arg("lang") : "CPL";
            switch (op)
            {
                case "printer_command":
                    string command = Arg("command");
                    string holder = AiTools.PrinterHolders();
                    if (holder.Length > 0) return "not sent: the printer is held by " + holder + ". Ask the customer to close it.";
                    string wrong = AiTools.WrongLanguage(lang, command);
                    if (wrong != null) return "not sent: " + wrong;
                    using (var usb = new UsbPrinter(PrinterPath(Arg("printer"))))
                    {
                        // A CPL change first reads back each setting it writes, so the old values travel with the result.
                        var before = new StringBuilder();
                        if (lang == "CPL" && !AiTools.IsReadOnly(lang, command))
                            foreach (var query in AiTools.BackupQueries(command))
                                before.Append("Before: ").Append(AiTools.Send(usb, query, lang).Trim()).Append("\r\n");
                        return before + AiTools.Send(usb, command, lang);
                    }
                case "snapshot":
                    using (var usb = new UsbPrinter(PrinterPath(Arg("printer"))))
                    {
                        string path = AiTools.SaveSnapshot(usb, lang);
                        return path + "\r\n" + File.ReadAllText(path);
                    }
                case "test_print":
                    using (var usb = new UsbPrinter(PrinterPath(Arg("printer"))))
                        return AiTools.Send(usb, CplBytes.TestPrint(lang), lang);
                case "calibrate":
                    string feed = Arg("feed").Length > 0 ? Arg("feed") : "GAP";
                    using (var usb = new UsbPrinter(PrinterPath(Arg("printer"))))
                    {
                        if (lang != "CPL")
                            return string.Join("\r\n", CplBytes.ZebraCalibrate(lang, feed).Select(c => AiTools.Send(usb, c, lang)));
                        usb.Write(CplBytes.FeedTypeCommand(feed));
                        usb.Write(CplBytes.CalibrateCommand());
                        byte[] reply = usb.Read(1000);
                        return reply.Length == 0 ? "calibration sent, no reply" : "calibration sent: " + CplBytes.FormatReply(reply);
                    }
                case "restore_font":
                    using (var usb = new UsbPrinter(PrinterPath(Arg("printer"))))
                        return CplBytes.RestoreFont(Arg("font"), usb.Write, () => usb.Read());
                case "windows":
                    string script = AiTools.WindowsScript(Arg("query"));
                    return script == null ? "unknown query " + Arg("query") : AiTools.RunPowerShell(script, false);
                case "run_powershell":
                    return AiTools.RunPowerShell(Arg("script"), string.Equals(Arg("admin"), "true", StringComparison.OrdinalIgnoreCase));
                case "env":
                    return AiTools.EnvLine() + "\r\nusb: " + AiTools.UsbIds() + "\r\nholders: " + AiTools.PrinterHolders();
                case "net_printers":
                    var found = (await NetPrinters.Scan()).Where(NetPrinters.Listable).Select(f => f.ToString()).ToList();
                    return found.Count == 0 ? "none" : string.Join("\n", found);
                case "send_to_printer":
                    string queue = DriverPrint.QueueFor(DriverPrint.PortOf(PortPath(Arg("printer"))));
                    if (queue == null) return "no Windows queue prints to " + Arg("printer");
                    byte[] data = CplBytes.ToWireBytes(Arg("command"), lang);
                    DriverPrint.Raw(queue, data);
                    return "sent " + data.Length + " bytes to the Windows queue " + queue;
                case "print_file":
                    return Arg("url").Length > 0 ? await FilePrint.PrintUrl(Arg("url"), Arg("printer"))
                        : await FilePrint.Print(Arg("path"), Arg("printer"));
                case "wifi":
                    var nets = Arg("nets").Split('\n').Where(l => l.Trim().Length > 0).Select(l => l.Split('|'))
                        .Select(p => new PrintServer.Net { Ssid = p[0].Trim(), Note = p.Length > 1 ? p[1].Trim() : null }).ToList();
                    var choice = (PrintServer.Choice)Invoke(new Func<PrintServer.Choice>(() => WifiPick.Ask(this, nets,
                        Arg("pc").Length > 0 ? Arg("pc") : null, Arg("error").Length > 0 ? Arg("error") : null, Brand.Primary)));
                    return choice == null ? "cancelled: the customer closed the Wi-Fi dialog" : JsonSerializer.Serialize(choice);
                case "open_screen":
                    bool yes = (bool)Invoke(new Func<bool>(() =>
                    {
                        BringFront(this);
                        return MessageBox.Show(this, "The technician asks to see your screen. Allow it?", Brand.Title,
                            MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
                    }));
                    if (!UseScreen(yes)) throw new InvalidOperationException("the customer did not allow screen sharing");
                    return RustDeskSide.Open();
                default:
                    throw new InvalidOperationException("unknown op " + op);
            }
        }

        // An empty printer means the first USB printer Windows lists.
        private static string PrinterPath(string printer)
        {
            if (printer.Length > 0) return printer;
            string first = AiTools.UsbIds().Split('|')[0].Trim();
            if (first.Length == 0) throw new InvalidOperationException("no USB printer on this PC");
            return first;
        }

        // DriverPrint reads a USB printer by its interface path.
        private static string PortPath(string printer)
        {
            string path = PrinterPath(printer);
            return path.StartsWith("tcp://", StringComparison.OrdinalIgnoreCase) ? path : UsbPrinter.InterfacePath(path);
        }

        // The embedded logo with each pixel mapped by LogoPixel onto the card.
        private static Bitmap Logo(Color card)
        {
            using (var stream = typeof(ClientForm).Assembly.GetManifestResourceStream("logo.png"))
            using (var art = new Bitmap(stream))
            {
                var logo = new Bitmap(art.Width, art.Height);
                for (int y = 0; y < art.Height; y++)
                    for (int x = 0; x < art.Width; x++)
                        logo.SetPixel(x, y, LogoPixel(art.GetPixel(x, y), card));
                return logo;
            }
        }

        /// <summary>Transparent and white become the card, black becomes white, any other colour
        /// stays, fully opaque.</summary>
        public static Color LogoPixel(Color pixel, Color card)
        {
            if (pixel.A == 0) return card;
            if (pixel.R == 0 && pixel.G == 0 && pixel.B == 0) return Color.White;
            if (pixel.R == 255 && pixel.G == 255 && pixel.B == 255) return card;
            return Color.FromArgb(255, pixel.R, pixel.G, pixel.B);
        }

        /// <summary>The customer's answer alone decides whether the screen is shared.</summary>
        public static bool UseScreen(bool answer) { return answer; }

        /// <summary>Shows the form, restores it from minimized and brings it to the front,
        /// leaving it not TopMost.</summary>
        public static void BringFront(Form form)
        {
            form.Show();
            if (form.WindowState == FormWindowState.Minimized) form.WindowState = FormWindowState.Normal;
            form.TopMost = true;
            form.Activate();
            form.TopMost = false;
        }
    }
}
