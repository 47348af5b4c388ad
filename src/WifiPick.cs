using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PelreRio
{
    /// <summary>
    /// The Wi-Fi dialog for the printer. It lists the networks it was given, with the
    /// first one picked. A link switches to a box for typing a network name that is not
    /// listed. The password is typed twice and Connect stays off until the two match.
    /// For the network the PC is on, the password Windows has saved can be shown and
    /// filled in.
    /// </summary>
    internal sealed class WifiPick : Form
    {
        private static readonly Color Ink = Color.FromArgb(40, 40, 45); // type, graphite
        private static readonly Color Muted = Color.FromArgb(110, 110, 118); // hints
        private static readonly Color InputLine = Color.FromArgb(200, 200, 206); // untouched lines
        private static readonly Color ButtonLine = Color.FromArgb(205, 205, 210); // buttons
        private static readonly Color Tint = Color.FromArgb(232, 241, 255);
        private static readonly Color Off = Color.FromArgb(200, 200, 206); // the button, greyed

        private static WifiPick open; // the dialog on the screen, to be taken down
        private PrintServer.Choice choice;
        private readonly List<Panel> rowPanels = new List<Panel>();
        private Rectangle nameRect, passRect, againRect;
        private bool typing;
        private bool showOn;
        private int selected = -1;

        /// <summary>Closes the open dialog as cancelled, from any thread.</summary>
        public static void Cancel()
        {
            // Reading the field once means a FormClosed that clears it at the same moment cannot
            // null the reference between the check and the use.
            var sheet = open;
            if (sheet == null || sheet.IsDisposed) return;
            try
            {
                // Called from another thread, closing is queued with BeginInvoke so DialogResult
                // is set on the thread that owns the form. The empty catch covers a dialog whose
                // handle goes away between the check and the call.
                if (sheet.InvokeRequired) sheet.BeginInvoke(new Action(sheet.CancelClose));
                else sheet.CancelClose();
            }
            catch { }
        }

        private void CancelClose()
        {
            if (!IsDisposed) DialogResult = DialogResult.Cancel;
        }

        /// <summary>Modal: returns null if it is closed without a choice. The hint shows
        /// the error when one is given; the saved-password button is offered only for the
        /// network named by pc.</summary>
        public static PrintServer.Choice Ask(IWin32Window owner, List<PrintServer.Net> nets, string pc, string error, Color primary)
        {
            // The choice is read before the using block disposes the form.
            using (var sheet = new WifiPick(nets, pc, error, primary))
                return sheet.ShowDialog(owner) == DialogResult.OK ? sheet.choice : null;
        }

        private WifiPick(List<PrintServer.Net> nets, string pc, string error, Color primary)
        {
            Text = "Wi-Fi for the printer";
            Font = new Font("Segoe UI", 11);
            BackColor = Color.White;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            TopMost = true;
            // Every bound below is in fixed pixels. With automatic scaling the forced ClientSize
            // values would no longer match the scaled controls.
            AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.CenterParent;

            // With an empty list the dialog starts in typing mode, and the link stays hidden, so
            // it cannot leave that mode.
            typing = nets.Count == 0; // no networks to show: type one

            var title = new Label { Text = "Wi-Fi for the printer", Font = new Font("Segoe UI Semibold", 16), ForeColor = Ink, Bounds = new Rectangle(32, 16, 576, 32) };
            var hint = new Label { ForeColor = error != null ? Ink : Muted, Bounds = new Rectangle(32, 52, 576, 40), Font = error != null ? new Font("Segoe UI Semibold", 11) : Font };

            var rows = new Panel { AutoScroll = true, BackColor = Color.White };
            var nameFont = new Font("Segoe UI Semibold", 11);

            var nameLabel = new Label { Text = "Network name", ForeColor = Muted };
            var name = new TextBox { BorderStyle = BorderStyle.None };
            var link = new Button { FlatStyle = FlatStyle.Flat, ForeColor = primary, BackColor = Color.White, TextAlign = ContentAlignment.MiddleLeft, Cursor = Cursors.Hand };
            link.FlatAppearance.BorderSize = 0;
            var passLabel = new Label { Text = "Password", ForeColor = Muted };
            var pass = new TextBox { BorderStyle = BorderStyle.None, UseSystemPasswordChar = true };
            var againLabel = new Label { Text = "Retype password", ForeColor = Muted };
            var again = new TextBox { BorderStyle = BorderStyle.None, UseSystemPasswordChar = true };
            var show = new Button { Text = "Show password", FlatStyle = FlatStyle.Flat, ForeColor = Ink, BackColor = Color.White };
            show.FlatAppearance.BorderColor = ButtonLine;
            // Fills both password boxes with the password Windows has saved for the
            // network the PC is on.
            var reveal = new Button { Text = "Show saved password", FlatStyle = FlatStyle.Flat, ForeColor = Ink, BackColor = Color.White };
            reveal.FlatAppearance.BorderColor = ButtonLine;
            // A zero-sized button that takes no tab stop serves as CancelButton, so Escape ends the
            // dialog as Cancel (an invisible one is never clicked).
            var cancel = new Button { DialogResult = DialogResult.Cancel, Size = Size.Empty, TabStop = false }; // Escape closes the dialog
            var send = new Button { Text = "Connect this printer", FlatStyle = FlatStyle.Flat, BackColor = Off, ForeColor = Color.White };
            send.FlatAppearance.BorderSize = 0;

            // A local captured by the handlers. Connect marks the password as saved only while it
            // is non-null and both boxes still equal it.
            string savedKey = null; // what the reveal got - editing the name takes it out again

            Paint += (s, e) =>
            {
                // Red only when both boxes hold text and differ, so a half-typed pair is not
                // flagged.
                bool mismatch = pass.Text.Length > 0 && again.Text.Length > 0 && pass.Text != again.Text;
                using (var p = new Pen(InputLine))
                using (var red = new Pen(Color.FromArgb(220, 38, 38)))
                {
                    if (typing) e.Graphics.DrawRectangle(p, nameRect.X, nameRect.Y, nameRect.Width - 1, nameRect.Height - 1);
                    var pen = mismatch ? red : p;
                    e.Graphics.DrawRectangle(pen, passRect.X, passRect.Y, passRect.Width - 1, passRect.Height - 1);
                    e.Graphics.DrawRectangle(pen, againRect.X, againRect.Y, againRect.Width - 1, againRect.Height - 1);
                }
            };

            // Either the list of networks or the box for a typed name, with the password
            // boxes under it and the buttons along the bottom.
            Action layout = () =>
            {
                rows.Visible = !typing;
                nameLabel.Visible = name.Visible = typing;
                link.Visible = nets.Count > 0; // only when there is a list to switch back to
                link.Text = typing ? "Choose from the list" : "My network is not listed";
                if (typing)
                {
                    nameLabel.SetBounds(32, 100, 576, 22); nameRect = new Rectangle(32, 124, 576, 40); name.SetBounds(40, 132, 560, 24);
                    link.SetBounds(32, 172, 576, 28);
                    passLabel.SetBounds(32, 208, 576, 22); passRect = new Rectangle(32, 232, 576, 40); pass.SetBounds(40, 240, 560, 24);
                    againLabel.SetBounds(32, 280, 576, 22); againRect = new Rectangle(32, 304, 576, 40); again.SetBounds(40, 312, 560, 24);
                    ClientSize = new Size(640, 416);
                }
                else
                {
                    rows.SetBounds(32, 100, 576, 200);
                    link.SetBounds(32, 308, 576, 28);
                    passLabel.SetBounds(32, 344, 576, 22); passRect = new Rectangle(32, 368, 576, 40); pass.SetBounds(40, 376, 560, 24);
                    againLabel.SetBounds(32, 416, 576, 22); againRect = new Rectangle(32, 440, 576, 40); again.SetBounds(40, 448, 560, 24);
                    ClientSize = new Size(640, 552);
                }
                // The buttons sit 16 px above the bottom edge, right-aligned to the 32 px margin.
                // In list mode the row is at 552 - 16 - 40 = 496 and send covers x 418 to 608.
                // Show covers 260 to 410 and reveal covers 52 to 252.
                int row = ClientSize.Height - 16 - 40;
                send.SetBounds(418, row, 190, 40);
                show.SetBounds(send.Left - 8 - 150, row, 150, 40);
                reveal.SetBounds(show.Left - 8 - 200, row, 200, 40);
                Invalidate();
            };

            Action paintLines = () =>
            {
                foreach (var rp in rowPanels)
                {
                    // The tint follows the selection only in list mode.
                    rp.BackColor = !typing && rowPanels.IndexOf(rp) == selected ? Tint : Color.White;
                    rp.Invalidate();
                }
            };

            // Where the name comes from: the typed box while that is open, else the
            // network taken.
            Func<string> currentSsid = () => (typing ? name.Text : selected >= 0 ? nets[selected].Ssid : "").Trim();

            Action paint = () =>
            {
                string sel = currentSsid();
                // Compared exactly against the trimmed selection, and never offered in typing
                // mode.
                reveal.Visible = pc != null && !typing && sel == pc; // only for the network this PC is on
                send.Enabled = CanSend(typing, sel, pass.Text, again.Text);
                send.BackColor = send.Enabled ? primary : Off;
                show.Text = showOn ? "Hide password" : "Show password"; // what pressing it will do

                // The mismatch, the error and the usual hint share the line under the title.
                bool mismatch = pass.Text.Length > 0 && again.Text.Length > 0 && pass.Text != again.Text;
                if (mismatch)
                {
                    hint.Text = "The passwords do not match. Type the password again.";
                    hint.ForeColor = Ink;
                    hint.Font = nameFont;
                }
                else if (error != null && pass.Text.Length == 0 && again.Text.Length == 0)
                {
                    // kept until a password is typed: after a failure the line says why
                    hint.Text = error;
                    hint.ForeColor = Ink;
                    hint.Font = nameFont;
                }
                else
                {
                    hint.Text = typing ? "Type the network name, then type the password twice." : "Pick the network the printer should use, then type the password twice.";
                    hint.ForeColor = Muted;
                    hint.Font = Font;
                }
                Invalidate();
            };

            Action<int> choose = (i) =>
            {
                typing = false;
                // Setting name.Text below raises TextChanged, which also clears savedKey.
                selected = i; savedKey = null;
                pass.Text = again.Text = "";
                name.Text = nets[i].Ssid;
                layout(); paintLines(); paint();
            };

            link.Click += (s, e) =>
            {
                typing = !typing;
                savedKey = null;
                pass.Text = again.Text = "";
                if (typing) name.Text = "";
                else if (selected < 0 && nets.Count > 0) { selected = 0; }
                // Back in list mode, the name box is refilled with the listed name so it never
                // keeps a stale typed one.
                if (!typing && selected >= 0) name.Text = nets[selected].Ssid;
                layout(); paintLines(); paint();
                (typing ? name : pass).Focus();
            };
            // Editing the name drops what the reveal filled in, so a saved password is
            // not sent as saved for another network.
            name.TextChanged += (s, e) => { savedKey = null; paint(); };
            pass.TextChanged += (s, e) => paint();
            again.TextChanged += (s, e) => paint();
            show.Click += (s, e) => { showOn = !showOn; pass.UseSystemPasswordChar = again.UseSystemPasswordChar = !showOn; paint(); };
            reveal.Click += async (s, e) =>
            {
                string ssid = currentSsid();
                reveal.Enabled = false;
                reveal.Text = "Waiting for Windows...";
                // Run off the UI thread. The continuation comes back on it, but the dialog may
                // have been closed or cancelled meanwhile, hence the check below.
                string key = await Task.Run(() => PrintServer.SavedKey(ssid));
                if (IsDisposed) return;
                reveal.Text = "Show saved password";
                reveal.Enabled = true;
                if (string.IsNullOrEmpty(key))
                {
                    // This overwrites the captured error parameter. The hint shows it only while
                    // both password boxes are empty.
                    error = "Windows did not give the saved password for " + ssid + ". Type it.";
                    paint();
                    return;
                }
                savedKey = key;
                // This flips the show button to read "Hide password" on the next paint.
                showOn = true; // the filled-in password is shown
                pass.UseSystemPasswordChar = again.UseSystemPasswordChar = false;
                // Setting the text raises TextChanged, which repaints and re-checks Connect.
                pass.Text = again.Text = key;
            };
            send.Click += (s, e) =>
            {
                string sel = currentSsid();
                // Connect is checked again here as well as through Enabled, so a pair that no
                // longer matches never closes the dialog.
                if (!CanSend(typing, sel, pass.Text, again.Text)) return;
                choice = new PrintServer.Choice { Ssid = sel, Password = pass.Text, Saved = savedKey != null && pass.Text == savedKey && again.Text == savedKey };
                DialogResult = DialogResult.OK;
            };

            for (int i = 0; i < nets.Count; i++)
            {
                // A for loop shares one i across iterations, so each row's click handler needs its
                // own copy.
                int n = i;
                var net = nets[n];
                // Rows are 44 high on a 52 px pitch, so four fill the 200 px list and a fifth
                // brings the scroll bar. The 548 width leaves room for it inside 576.
                var row = new Panel { Bounds = new Rectangle(0, i * 52, 548, 44), Cursor = Cursors.Hand, BackColor = Color.White };
                var ssid = new Label { Text = net.Ssid, Font = nameFont, ForeColor = Ink, BackColor = Color.Transparent, Bounds = new Rectangle(12, 0, 280, 44), TextAlign = ContentAlignment.MiddleLeft, Cursor = Cursors.Hand };
                var note = new Label { Text = net.Note ?? "", ForeColor = Muted, BackColor = Color.Transparent, Bounds = new Rectangle(292, 0, 244, 44), TextAlign = ContentAlignment.MiddleRight, Cursor = Cursors.Hand };
                EventHandler click = (s, e) => choose(n);
                row.Click += click; ssid.Click += click; note.Click += click;
                row.Paint += (s, e) => PaintRow(e.Graphics, row, n, primary);
                row.Controls.Add(ssid); row.Controls.Add(note);
                rows.Controls.Add(row); rowPanels.Add(row);
            }

            Controls.AddRange(new Control[] { title, hint, rows, link, nameLabel, name, passLabel, pass, againLabel, again, show, reveal, cancel, send });
            AcceptButton = send;
            CancelButton = cancel;
            open = this;
            // Only clears the field if it still points here, so a newer dialog that replaced it
            // stays reachable for Cancel.
            FormClosed += (s, e) => { if (ReferenceEquals(open, this)) open = null; };
            // A listed network is picked before the first paint, so with a list Connect only waits
            // for the password.
            if (nets.Count > 0) { selected = 0; name.Text = nets[0].Ssid; } // the ready answer: nothing to type
            layout(); paintLines(); paint();

            Shown += (s, e) => (typing ? name : pass).Focus();
        }

        private void PaintRow(Graphics g, Panel row, int index, Color primary)
        {
            bool sel = !typing && index == selected;
            using (var pen = new Pen(sel ? primary : Color.FromArgb(225, 225, 230), sel ? 2 : 1))
            {
                // a box around each row, thicker and coloured for the picked one
                g.DrawRectangle(pen, 1, 1, row.Width - 3, row.Height - 3);
            }
        }

        /// <summary>Send needs a network name and a non-empty password typed the same
        /// way twice.</summary>
        public static bool CanSend(bool typeOnly, string name, string pass, string again)
        {
            // The name is trimmed, but the password is not, so spaces in it count. Null counts as
            // empty.
            if ((name ?? "").Trim().Length == 0 || (pass ?? "").Length == 0) return false;
            // An exact, case-sensitive comparison.
            return pass == again;
        }
    }
}
