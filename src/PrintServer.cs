using System.Diagnostics;
using System.Text.RegularExpressions;

namespace PelreRio;

/// <summary>The printer's Wi-Fi: the networks offered to the customer, the customer's choice, and the key Windows
/// saved for the network this PC is on.</summary>
static class PrintServer
{
    public sealed class Net
    {
        public string Ssid { get; set; } = "";
        public string? Note { get; set; }
    }

    public sealed class Choice
    {
        public string Ssid { get; set; } = "";
        public string Password { get; set; } = "";
        // The password is the one Windows had saved, not typed.
        public bool Saved { get; set; }
    }

    /// <summary>The "Key Content" of `netsh wlan show profile name="…" key=clear`; null when Windows saved none.</summary>
    public static string? SavedKey(string ssid)
    {
        try
        {
            var psi = new ProcessStartInfo("netsh", "wlan show profile name=\"" + ssid.Replace("\"", "") + "\" key=clear")
            {
                CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true
            };
            using var p = Process.Start(psi)!;
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit(10000);
            var key = Regex.Match(output, @"(?m)^\s*Key Content\s*:[ \t]*(.*?)\s*$");
            return key.Success ? key.Groups[1].Value : null;
        }
        catch { return null; }
    }
}
