using System.Diagnostics;
using System.Text.RegularExpressions;

namespace PelreRio;

/// <summary>Opens this PC's screen to the technician through RustDesk: starts it and gives its ID.</summary>
static class RustDeskSide
{
    // Found the way AiTools finds PowerShell 7.
    static readonly string Exe =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"RustDesk\rustdesk.exe");

    /// <summary>Starts RustDesk and returns its ID; throws with a clear message when RustDesk is missing or
    /// gives no ID.</summary>
    public static string Open()
    {
        if (!File.Exists(Exe))
            throw new InvalidOperationException("RustDesk is not installed on this PC (" + Exe + " is missing). "
                + "Ask the customer to install RustDesk, then open the screen again.");
        Process.Start(new ProcessStartInfo(Exe) { UseShellExecute = false })?.Dispose();
        // The ID comes once RustDesk's service is up, so it is asked for up to ten times.
        for (int i = 0; i < 10; i++)
        {
            string? id = IdOf(Run("--get-id"));
            if (id != null) return id;
            Thread.Sleep(1000);
        }
        throw new InvalidOperationException("RustDesk started but gave no ID.");
    }

    static string Run(string arguments)
    {
        var psi = new ProcessStartInfo(Exe, arguments) { CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true };
        using var p = Process.Start(psi)!;
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit(10000);
        return output;
    }

    /// <summary>The ID in `rustdesk.exe --get-id`'s output: the last line of nine or more digits, spaces
    /// inside it being only grouping. Null when there is none.</summary>
    public static string? IdOf(string? output)
    {
        string? id = null;
        foreach (var line in (output ?? "").Split('\n'))
        {
            string t = line.Trim().Replace(" ", "");
            if (Regex.IsMatch(t, @"^\d{9,}$")) id = t;
        }
        return id;
    }

    public static bool Check()
    {
        if (IdOf("123456789\n") != "123456789") return false;
        if (IdOf("starting service\r\n1 234 567 890\r\n") != "1234567890") return false;
        if (IdOf("") != null || IdOf(null) != null || IdOf("12345") != null) return false;
        if (IdOf("error: 123456789 not found") != null) return false;
        return true;
    }
}
