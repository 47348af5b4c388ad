using System.Drawing;
using System.Windows.Forms;

namespace PelreRio
{
    /// <summary>
    /// Branding in one place -- the colours are static readonly because a Color struct cannot be
    /// const.
    /// </summary>
    static class Brand
    {
        // Appens namn -- visas i fönstertiteln och taskbaren.
        public const string Title = "TorleNor Support";

        /// <summary>
        /// Name of the local data folder, set apart from Title.
        /// </summary>
        public const string Folder = "belrolor Tech Support App";

        // Värdnamnet i WebSocket-adressen.
        public const string Host = "connect.torlenor.example";

        // Färgerna -- mörkröd (#990000) och mörkgrå (#333333).
        public static readonly Color Primary = Color.FromArgb(153, 0, 0);
        public static readonly Color Bar = Color.FromArgb(51, 51, 51);
    }
}
