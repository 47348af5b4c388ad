using System;
using System.Drawing;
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

        private readonly string exePath, work;
        private readonly Label code, status;
        private readonly TextBox says;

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
