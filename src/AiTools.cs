using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace PelreRio;

/// <summary>Tools for the technician's assistant: printer commands over USB, with checks for read-only
/// queries and for commands in the wrong printer language, and fixed PowerShell scripts on this PC.</summary>
internal static class AiTools
{
    // One tool run must not be able to return megabytes of output.
    private const int OutputCap = 20000;

    // Returned instead of sending when the printer keeps sending data unasked (for example after !QIB);
    // only turning the printer off and on stops that.
    public const string Streaming =
        "not sent: the printer is streaming data without being asked (for example after !QIB) " +
        "and ignores print jobs. Ask the technician to turn the printer off and on.";

    // A summary of printing on this PC: printers, jobs, drivers, ports, the spooler, USB printer devices
    // and recent print events. Errors are silenced, so a missing piece is simply left out.
    private const string FinalProbe =
        "$ErrorActionPreference='SilentlyContinue'\r\n" +
        "$p = Get-Printer\r\n" +
        "'PRINTERS'; $p | Format-Table Name,DriverName,PortName,PrinterStatus -AutoSize | Out-String -Width 300\r\n" +
        "'JOBS'; $p | ForEach-Object { Get-PrintJob -PrinterName $_.Name } | " +
        "Format-Table PrinterName,Id,DocumentName,JobStatus,SubmittedTime -AutoSize | Out-String -Width 300\r\n" +
        "'DRIVERS'; Get-PrinterDriver | ForEach-Object { " +
        "$v=[uint64]$_.DriverVersion; '{0} | {1} | {2}.{3}.{4}.{5}' -f $_.Name,$_.Manufacturer,($v -shr 48),(($v -shr 32) -band 65535),(($v -shr 16) -band 65535),($v -band 65535) }\r\n" +
        "'PORTS'; Get-PrinterPort | Format-Table Name,Description,PrinterHostAddress -AutoSize | Out-String -Width 300\r\n" +
        "'SPOOLER'; (Get-Service Spooler).Status\r\n" +
        "'USB'; Get-CimInstance Win32_PnPEntity | Where-Object { $_.PNPDeviceID -like 'USBPRINT\\*' -or ($_.PNPDeviceID -like 'USB\\VID_*' -and $_.CompatibleID -match 'Class_07') } | ForEach-Object { $_.PNPDeviceID }\r\n" +
        "'EVENTS'; Get-WinEvent -FilterHashtable @{LogName='Microsoft-Windows-PrintService/Operational'; Id=307,372; StartTime=(Get-Date).AddHours(-3)} -MaxEvents 10 | Format-List TimeCreated,Id,Message";

    // PnP IDs of the USB printer devices.
    private const string UsbIdsScript =
        @"Get-CimInstance Win32_PnPEntity | Where-Object { $_.PNPDeviceID -like 'USBPRINT\*' -or ($_.PNPDeviceID -like 'USB\VID_*' -and $_.CompatibleID -match 'Class_07') } | ForEach-Object { $_.PNPDeviceID }";

    /// <summary>
    /// Tried first; PowerShellExe falls back to this path even when neither exists, and
    /// NoPowerShell reports that case.
    /// </summary>
    private static readonly string WindowsPowerShell =
        Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe");
    private static readonly string PowerShell7 =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"PowerShell\7\pwsh.exe");

    // Windows PowerShell where it exists, else PowerShell 7.
    public static readonly string PowerShellExe = FirstExisting(WindowsPowerShell, PowerShell7) ?? WindowsPowerShell;

    /// <summary>
    /// Guards shell, the running non-elevated PowerShell process, so Stop on another thread can see
    /// and kill it.
    /// </summary>
    private static readonly object shellGate = new();
    private static Process? shell;

    /// <summary>
    /// Drains unasked output first, writes the command, and reads a reply for read-only commands
    /// and for changes CplBytes marks as answering. The result starts with the drained note, if
    /// there was one.
    /// </summary>
    public static string Send(UsbPrinter usb, string cpl, string lang = "CPL")
    {
        // What the printer said unasked before this command travels with the result.
        string? earlier = Earlier(usb);
        // Nothing is written when the drain finds the printer streaming.
        if (earlier == null) return Streaming;

        byte[] cmd = CplBytes.ToWireBytes(cpl, lang);
        SendLog.Line($"ai write {cmd.Length} {BitConverter.ToString(cmd)}");
        usb.Write(cmd);
        // Read-only commands are always followed by a read, even when CplBytes expects no reply.
        bool readOnly = IsReadOnly(lang, cpl);
        if (!readOnly && !CplBytes.WaitsForReply(cpl, lang))
            return $"{earlier}sent, no reply expected";

        // How long this read waits comes from CplBytes.DplFirstWait for this command and language.
        byte[] reply = usb.Read(CplBytes.DplFirstWait(cpl, lang));
        SendLog.Line(reply.Length == 0 ? "ai read 0" : $"ai read {reply.Length} {BitConverter.ToString(reply)}");
        // An empty reply reads "no reply" for CPL and "sent, no reply" for the other languages.
        string line = reply.Length == 0
            ? (lang == "CPL" ? "no reply" : "sent, no reply")
            : CplBytes.FormatReply(reply);
        // earlier is empty or ends in CRLF, so the drained note stands on its own line above the
        // reply.
        return earlier + line;
    }

    // Read-only commands cannot change a setting. CPL has its own check; DPL is left to CplBytes; ZPL
    // accepts SGD getvar reads and a fixed query list, EPL a fixed query list. The queries are compared
    // after trimming and upper-casing.
    public static bool IsReadOnly(string lang, string text)
    {
        // Order matters: for ZPL an SGD read is accepted before the fixed list. Any language other
        // than CPL, DPL or ZPL, EPCL included, is held to the EPL list.
        if (lang == "CPL") return IsReadOnlyCpl(text);
        if (lang == "DPL") return CplBytes.IsDplRead(text);
        if (lang == "ZPL" && IsSgdRead(text)) return true;
        var queries = lang == "ZPL" ? ZplQueries : EplQueries;
        // The whole request must equal one entry, so a query followed by another line is not
        // read-only: "~HQSN\r\n~JC" fails.
        return Array.IndexOf(queries, (text ?? "").Trim().ToUpperInvariant()) >= 0;
    }

    /// <summary>
    /// Case-insensitive and per line, and it allows anything after the quoted name. WrongLanguage
    /// uses it only to strip SGD lines before its CPL check.
    /// </summary>
    private static readonly Regex SgdLine = new(@"(?i)^[ \t]*! U1 (getvar|setvar|do) ""[^""\r\n]+"".*$",
        RegexOptions.Multiline);
    /// <summary>
    /// Stricter than SgdLine: case-sensitive, getvar only, and exactly one quoted name, so `! U1
    /// getvar "a" "b"` is not a read.
    /// </summary>
    private static readonly Regex SgdGet = new(@"^! U1 getvar ""[^""]+""$");

    // An SGD read: a JSON object whose values are all null, or nothing but getvar lines.
    public static bool IsSgdRead(string text)
    {
        string cmd = (text ?? "").Trim();
        // After the "{}" prefix comes a JSON object; cmd[2..] keeps it from its opening brace.
        if (cmd.StartsWith("{}{"))
        {
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(cmd[2..]);
                if (doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object) return false;
                int n = 0;
                foreach (var p in doc.RootElement.EnumerateObject())
                {
                    if (p.Value.ValueKind != System.Text.Json.JsonValueKind.Null) return false;
                    n++;
                }
                // "{}{}" has no names, so it is not a read.
                return n > 0;
            }
            catch (System.Text.Json.JsonException) { return false; }
        }
        // CRLF is replaced before lone CR so each line break counts once. Empty text leaves no
        // lines and is refused.
        string[] lines = cmd.Replace("\r\n", "\n").Replace('\r', '\n')
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (lines.Length == 0) return false;
        foreach (var line in lines)
            if (!SgdGet.IsMatch(line)) return false;
        return true; // each getvar alone on its line
    }

    // A CPL command is read-only when it is one of the read queries, or a getvar block: `! 0 0 0 0`,
    // then only variable queries, then END.
    public static bool IsReadOnlyCpl(string cpl)
    {
        // Upper-casing here lets " !qs " match "!QS", and it is why the tables and VariableQuery
        // use upper case only.
        string text = (cpl ?? "").Trim().ToUpperInvariant();
        if (Array.IndexOf(ReadQueries, text) >= 0) return true;
        string[] lines = text.Replace("\r\n", "\n").Replace('\r', '\n')
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // At least header, one query and END. Lines are trimmed, but the spaces inside the header
        // must be exactly as shown.
        if (lines.Length < 3 || lines[0] != "! 0 0 0 0" || lines[^1] != "END") return false;
        for (int i = 1; i < lines.Length - 1; i++)
            if (!VariableQuery.IsMatch(lines[i])) return false;
        return true;
    }

    public static readonly string[] ReadQueries =
    {
        "!QR", "!QS", "!QI",
        "!SHOW MODELNUMBER", "!SHOW SERIALNUMBER", "!SHOW PRINTHEAD",
        "!SHOW INCHCOUNT", "!SHOW MAC", "!SHOW HOST_NAME"
    };
    /// <summary>
    /// Entries are upper case because IsReadOnly upper-cases the request first: " ~hs " matches
    /// "~HS".
    /// </summary>
    public static readonly string[] ZplQueries =
        { "~HI", "~HS", "^XA^HH^XZ", "~HQES" };
    public static readonly string[] EplQueries = { "UQ" };
    /// <summary>
    /// Used only as the DPL snapshot batch; DPL reads are judged by CplBytes.IsDplRead.
    /// </summary>
    public static readonly string[] DplQueries = { "<STX>v" };

    // What counts as a getvar: `V NAME ?` or `VARIABLE NAME ?`, the NAME being one or two words of
    // upper-case letters and underscores.
    private static readonly Regex VariableQuery = new(@"^(V|VARIABLE) [A-Z_]+( [A-Z_]+)? \?$");

    // ZPL: a line opening with ^ or ~, or ^XA anywhere.
    private static readonly Regex ZplMark = new(@"(?mi)^\s*[\^~]|\^XA");
    // CPL: a line opening with !, VARIABLE or the short V form.
    private static readonly Regex CplMark = new(@"(?mi)^\s*(!|VARIABLE\b|V [A-Z_]+ )");
    // EPL: a line that is N alone, or P with a count.
    private static readonly Regex EplMark = new(@"(?m)^\s*(N|P\d+(,\d+)?)\s*$");
    // DPL: STX, SOH or ESC, as control codes or spelled out.
    private static readonly Regex DplMark = new(@"<STX>|<SOH>|<ESC>|\u0001|\u0002", RegexOptions.IgnoreCase);

    /// <summary>
    /// Null when no other language is spotted. The checks run DPL, ZPL, CPL, then EPL, and the
    /// first hit names the language, so a mix is reported by the earliest of these. EPCL counts as
    /// EPL for the EPL check.
    /// </summary>
    public static string? WrongLanguage(string lang, string text)
    {
        string t = text ?? "";
        if (lang != "DPL" && DplMark.IsMatch(t))
            return "this is DPL, and the printer speaks " + lang + ".";
        if (lang != "ZPL" && ZplMark.IsMatch(t))
            return "this is ZPL, and the printer speaks " + lang + ".";
        if (lang != "CPL")
        {
            // SGD lines belong to ZPL too, so they are not held against a ZPL session.
            string rest = lang == "ZPL" ? SgdLine.Replace(t, "") : t;
            // A line such as "! U1 nothing" is not an SGD line, so it stays and its "!" marks it
            // as CPL even in a ZPL session. In an EPL session SGD lines are not stripped and count
            // as CPL.
            if (CplMark.IsMatch(rest))
                return "this is CPL (or CPCL), and the printer speaks " + lang + ".";
        }
        if (lang != "EPL" && lang != "EPCL" && EplMark.IsMatch(t))
            return "this is EPL, and the printer speaks " + lang + ".";
        return null;
    }

    /// <summary>Drains what the printer sent unasked before a command, as a note for the result. Null
    /// when it is still sending after six reads: the printer is streaming.</summary>
    public static string? Earlier(UsbPrinter usb)
    {
        var bytes = new List<byte>();
        // Reads until the first empty read. A sixth non-empty read in a row means streaming, and
        // the bytes gathered so far are dropped.
        for (int i = 0; ; i++)
        {
            byte[] r = usb.Read();
            if (r.Length == 0) break;
            bytes.AddRange(r);
            // Only the first 64 bytes of each chunk are logged.
            SendLog.Line($"ai stale {r.Length} {BitConverter.ToString(r, 0, Math.Min(r.Length, 64))}");
            if (i == 5) { SendLog.Line("ai printer streaming, not sent"); return null; }
        }
        if (bytes.Count > 0) SendLog.Line($"ai drained {bytes.Count}");
        return bytes.Count == 0 ? ""
            : "Before this command the printer sent: " + CplBytes.FormatReply(bytes.ToArray()).Trim() + "\r\n";
    }

    // For each VARIABLE or V line that sets a value, a getvar block that reads the current value back,
    // each only once. Lines that already query, and lines too short to name a setting, are skipped.
    public static List<string> BackupQueries(string cpl)
    {
        var lines = new List<string>();
        foreach (var raw in (cpl ?? "").Replace("\r\n", "\n").Replace('\r', '\n')
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Fewer than three tokens names no value, so "VARIABLE WRITE" is skipped. The tokens
            // between the head and the last one form the name, and the last is the value: "V INDEX
            // SETTING CALIBRATE" becomes "VARIABLE INDEX SETTING ?".
            string[] t = raw.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string head = t.Length > 0 ? t[0].ToUpperInvariant() : "";
            if (t.Length < 3 || (head != "VARIABLE" && head != "V") || t[^1] == "?")
                continue;
            string one = $"! 0 0 0 0\r\nVARIABLE {string.Join(" ", t, 1, t.Length - 2)} ?\r\nEND\r\n";
            // The block must pass IsReadOnlyCpl, which drops names of more than two words or with
            // characters other than letters and underscores. Duplicates keep the first position.
            if (IsReadOnlyCpl(one) && !lines.Contains(one))
                lines.Add(one);
        }
        return lines;
    }

    /// <summary>Runs the language's read queries and saves their replies as a snapshot file. A failing
    /// query is noted inside the snapshot rather than stopping the others.</summary>
    public static string SaveSnapshot(UsbPrinter usb, string lang = "CPL")
    {
        var log = new StringBuilder();
        // Any language other than ZPL, EPL or DPL, EPCL included, gets the CPL read queries.
        string[] batch = lang == "ZPL" ? ZplQueries : lang == "EPL" ? EplQueries
            : lang == "DPL" ? DplQueries : ReadQueries;
        foreach (var q in batch)
        {
            string r;
            // Send returns the Streaming text rather than throwing, so a streaming printer shows
            // up as that text for each query.
            try { r = Send(usb, q, lang); }
            catch (Exception e) { r = "error " + e.Message; }
            log.Append(q).Append(" => ").Append(r.Trim()).Append("\r\n");
        }
        string dir = Path.Combine(Program.InstallDir, "backups");
        Directory.CreateDirectory(dir);
        string path = Path.Combine(dir, DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt");
        File.WriteAllText(path, log.ToString());
        SendLog.Line($"ai snapshot {path}");
        return path;
    }

    // Fixed PowerShell queries by name. An unknown name gets null rather than being passed anywhere.
    public static string? WindowsScript(string query) => query switch
    {
        "printers" =>
            "Get-Printer | Format-Table Name,DriverName,PortName,PrinterStatus,Shared -AutoSize | Out-String -Width 300",
        "printer_ports" =>
            "Get-PrinterPort | Format-Table Name,Description,PrinterHostAddress -AutoSize | Out-String -Width 300",
        "printer_drivers" =>
            "Get-PrinterDriver | Format-Table Name,Manufacturer,MajorVersion,PrinterEnvironment -AutoSize | Out-String -Width 300",
        "spooler" =>
            "Get-Service Spooler | Format-List Name,Status,StartType; " +
            "Get-ChildItem \"$env:SystemRoot\\System32\\spool\\PRINTERS\" -ErrorAction SilentlyContinue | " +
            "Format-Table Name,Length,LastWriteTime",
        "print_jobs" =>
            "Get-Printer | ForEach-Object { Get-PrintJob -PrinterName $_.Name } | " +
            "Format-Table PrinterName,Id,DocumentName,JobStatus,SubmittedTime -AutoSize | Out-String -Width 300",
        "print_events" =>
            "Get-WinEvent -LogName 'Microsoft-Windows-PrintService/Admin' -MaxEvents 30 -ErrorAction SilentlyContinue | " +
            "Format-List TimeCreated,Id,LevelDisplayName,Message",
        "usb_printers" =>
            "Get-PnpDevice -PresentOnly | Where-Object { $_.Class -eq 'Printer' -or $_.FriendlyName -match 'print|cognitive' } | " +
            "Format-Table Status,Class,FriendlyName,InstanceId -AutoSize | Out-String -Width 300",
        "os" =>
            "Get-CimInstance Win32_OperatingSystem | Format-List Caption,Version,BuildNumber,OSArchitecture,LastBootUpTime",
        "final_probe" => FinalProbe,
        _ => null,
    };

    // PnP IDs of the USB printer devices, joined and cut at 1500 characters.
    public static string UsbIds()
    {
        // Not elevated. The output also holds the "exit N" line and may hold the PowerShell 7
        // note; both are dropped below.
        string r = RunPowerShell(UsbIdsScript, false);
        var ids = new List<string>();
        foreach (var line in r.Split('\n'))
        {
            string t = line.Trim();
            // Keeps IDs starting with USBPRINT and with USB\VID_ alike.
            if (t.StartsWith("USB", StringComparison.OrdinalIgnoreCase)) ids.Add(t);
        }
        string joined = string.Join(" | ", ids);
        // The cut may fall inside an ID.
        return joined.Length <= 1500 ? joined : joined[..1500];
    }

    // Whether a window title is the printer administrator tool's, in English or German.
    public static bool IsJAdmin(string? title) =>
        !string.IsNullOrEmpty(title)
        && (title.IndexOf("Printer Administrator", StringComparison.OrdinalIgnoreCase) >= 0
            || title.IndexOf("Drucker-Administrator", StringComparison.OrdinalIgnoreCase) >= 0);

    // "jadmin" when the printer administrator tool has a window open, else empty.
    public static string PrinterHolders()
    {
        foreach (var p in Process.GetProcesses())
        {
            // Each Process is disposed. MainWindowTitle can throw for processes that exited or
            // cannot be queried, and those are skipped.
            using (p)
            {
                try
                {
                    if (IsJAdmin(p.MainWindowTitle)) return "jadmin";
                }
                catch { }
            }
        }
        return "";
    }

    public static string? NoPowerShell => File.Exists(PowerShellExe) ? null
        : $"No PowerShell on this PC: neither {WindowsPowerShell} nor {PowerShell7} exists.";

    public static void Stop()
    {
        Process? p;
        // The reference is copied under the lock and the kill happens outside it. Kill(true) ends
        // the whole tree, and it can fail if the process exits meanwhile.
        lock (shellGate) p = shell;
        try { if (p != null && !p.HasExited) p.Kill(true); } catch { }
        AdminShell.Stop();
        WifiPick.Cancel();
    }

    /// <summary>Runs one PowerShell script and returns its output, noting when PowerShell 7 stands in
    /// for a missing Windows PowerShell.</summary>
    public static string RunPowerShell(string script, bool admin)
    {
        string? missing = NoPowerShell;
        if (missing != null) return missing;
        string r = RunPowerShellIn(script, admin);
        // The note is only added when PowerShell 7 runs.
        return PowerShellExe == WindowsPowerShell ? r
            : "[PowerShell 7, Windows PowerShell is missing on this PC]\r\n" + r;
    }

    // With admin the script goes to the elevated shell; otherwise it runs from a temporary .ps1 file,
    // deleted afterwards, and is killed after 120 seconds.
    private static string RunPowerShellIn(string script, bool admin)
    {
        // The elevated shell gets the same UTF-8 output line the temporary file gets, so its
        // output decodes alike.
        if (admin) return Cap(AdminShell.Run("[Console]::OutputEncoding = [Text.Encoding]::UTF8\r\n" + script, true));

        string dir = Path.Combine(Path.GetTempPath(), "AiTechnician");
        Directory.CreateDirectory(dir);
        // A new GUID per run keeps parallel runs from sharing a file.
        string id = Guid.NewGuid().ToString("N"), path = Path.Combine(dir, id + ".ps1");
        // The byte order mark makes Windows PowerShell read the script as UTF-8 rather than the
        // ANSI code page.
        File.WriteAllText(path, "[Console]::OutputEncoding = [Text.Encoding]::UTF8\r\n" + script,
            new UTF8Encoding(true));
        try
        {
            var psi = new ProcessStartInfo(PowerShellExe,
                "-NoProfile -ExecutionPolicy Bypass -File \"" + path + "\"")
            {
                CreateNoWindow = true, UseShellExecute = false,
                RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
            };
            using var p = Process.Start(psi)!;
            // Registered so Stop can kill it.
            lock (shellGate) shell = p;
            // Both streams are read before waiting, so a full pipe on either cannot block the
            // script and stall WaitForExit.
            var stdout = p.StandardOutput.ReadToEndAsync();
            var stderr = p.StandardError.ReadToEndAsync();
            try
            {
                if (!p.WaitForExit(120_000))
                {
                    // On timeout the text returns without output; the finally still clears shell
                    // and deletes the script.
                    try { p.Kill(true); } catch { }
                    return "timed out after 120 s";
                }
            }
            finally { lock (shellGate) { if (shell == p) shell = null; } }
            string output = stdout.Result + (stderr.Result.Length > 0 ? "\r\nSTDERR:\r\n" + stderr.Result : "");
            return Cap($"exit {p.ExitCode}\r\n{output}");
        }
        finally
        {
            // Deletes every file starting with this run's id, the .ps1 included.
            foreach (var f in Directory.GetFiles(dir, id + "*"))
                try { File.Delete(f); } catch { }
        }
    }

    /// <summary>Cuts output longer than OutputCap characters and says so.</summary>
    public static string Cap(string text) =>
        text.Length <= OutputCap ? text :
        text.Substring(0, OutputCap) + $"\r\n[cut at {OutputCap} chars]";

    // Self-test of the classifiers and helpers: 0 when all pass, 1 otherwise.
    public static int Check()
    {
        foreach (var q in ReadQueries)
            if (!IsReadOnlyCpl(q)) return 1;
        if (!IsReadOnlyCpl(" !qs \r\n")) return 1; // case and surrounding space do not matter
        if (!IsReadOnlyCpl("! 0 0 0 0\r\nVARIABLE BACKLIGHT ?\r\nEND")) return 1; // a getvar is read-only...
        if (!IsReadOnlyCpl("! 0 0 0 0\nV BLUETOOTH BDADDR ?\nEND")) return 1;     // ...including the short form
        if (IsReadOnlyCpl("! 0 0 0 0\r\nVARIABLE BACKLIGHT ON\r\nVARIABLE WRITE\r\nEND")) return 1;
        if (IsReadOnlyCpl("! 0 0 0 0\r\nVARIABLE BACKLIGHT ?\r\nVARIABLE WRITE\r\nEND")) return 1;
        if (IsReadOnlyCpl("!PRINT TESTLABEL")) return 1; // printing is not reading
        if (WrongLanguage("EPCL", "N") != null || WrongLanguage("EPCL", "^XA^XZ") == null
            || WrongLanguage("EPCL", "!QS") == null) return 1;
        if (IsReadOnlyCpl("!QIB")) return 1; // the printer may start streaming without being asked
        if (IsReadOnlyCpl("!QS\r\n!PRINT TESTLABEL")) return 1; // every line in a request is held to the table
        if (IsReadOnlyCpl("!! 0 0 0 0\n! 0 0 0 0\nV INDEX SETTING CALIBRATE\nEND")) return 1; // a wrong header is no getvar block
        if (IsReadOnlyCpl("")) return 1; // nothing survives the trim, and that is no query

        // Each setting a command writes is read back once; WRITE and lines that already query are skipped.
        var backup = BackupQueries("! 0 0 0 0\r\nVARIABLE MEASURE_LABEL ON\r\nVARIABLE WRITE\r\n" +
            "V INDEX SETTING CALIBRATE\r\nVARIABLE MEASURE_LABEL ?\r\nEND");
        if (backup.Count != 2
            || backup[0] != "! 0 0 0 0\r\nVARIABLE MEASURE_LABEL ?\r\nEND\r\n"
            || backup[1] != "! 0 0 0 0\r\nVARIABLE INDEX SETTING ?\r\nEND\r\n")
            return 1;
        if (BackupQueries("!PRINT TESTLABEL\r\n!L").Count != 0) return 1;

        if (WrongLanguage("CPL", "^XA^FO50,50^FDtest^FS^XZ") == null || WrongLanguage("CPL", "~WC") == null)
            return 1; // a ZPL command among CPL is the mix-up to stop at
        if (WrongLanguage("CPL", "N\r\nA50,0,0,1,1,1,N,\"x\"\r\nP1") == null) return 1;
        if (WrongLanguage("CPL", "! 0 0 0 0\r\nVARIABLE DARKNESS 5\r\nEND") != null
            || WrongLanguage("CPL", "!PRINT TESTLABEL\r!L") != null) return 1;
        if (WrongLanguage("ZPL", "! 0 200 200 210 1\r\nTEXT 4 0 30 40 Hello\r\nPRINT") == null
            || WrongLanguage("ZPL", "VARIABLE DARKNESS ?") == null)
            return 1;
        if (WrongLanguage("ZPL", "N\r\nP1") == null
            || WrongLanguage("ZPL", "^XA^MNY^JUS^XZ\r\n~JC") != null)
            return 1;

        if (WrongLanguage("EPL", "^XA^XZ") == null || WrongLanguage("EPL", "!QS") == null) return 1;
        // An EPL label is EPL's own.
        string eplLabel = "N\r\nA50,0,0,1,1,1,N,\"x\"\r\nP1";
        if (WrongLanguage("EPL", eplLabel) != null || WrongLanguage("EPL", "xa") != null) return 1;
        if (!IsReadOnly("ZPL", " ~hs ") || !IsReadOnly("ZPL", "^XA^HH^XZ")
            || !IsReadOnly("ZPL", "~HQES")
            || IsReadOnly("ZPL", "~HQSN\r\n~JC") || IsReadOnly("ZPL", "^XA^JUF^XZ")
            || !IsReadOnly("EPL", "UQ") || IsReadOnly("EPL", "U"))
            return 1;
        if (!IsReadOnly("CPL", "!QS") || IsReadOnly("CPL", "~HS"))
            return 1;
        // SGD lines are ZPL's own.
        if (WrongLanguage("ZPL", "! U1 getvar \"device.languages\"") != null
            || WrongLanguage("ZPL", "! U1 setvar \"media.draft_mode\" \"on\"\r\n^XA^JUS^XZ") != null)
            return 1;
        if (WrongLanguage("ZPL", "! U1 do \"device.reset\" \"\"") != null
            || WrongLanguage("ZPL", "{}{\"media.draft_mode\":null}") != null)
            return 1;
        if (WrongLanguage("ZPL", "! U1 getvar \"x\"\r\n! 0 200 200 210 1\r\nPRINT") == null
            || WrongLanguage("EPL", "! U1 getvar \"x\"") == null
            || WrongLanguage("ZPL", "! U1 nothing") == null) return 1;
        // getvar reads, alone or one per line, are read-only; setvar and anything else are not.
        if (!IsReadOnly("ZPL", "! U1 getvar \"device.languages\"")
            || !IsReadOnly("ZPL", "! U1 getvar \"a\"\r\n! U1 getvar \"b\"\r\n"))
            return 1;
        if (IsReadOnly("ZPL", "! U1 setvar \"a\" \"b\"") || IsReadOnly("ZPL", "! U1 getvar \"a\"\r\n~JC")
            || IsReadOnly("ZPL", "! U1 getvar \"a\" \"b\"") || IsReadOnly("EPL", "! U1 getvar \"a\""))
            return 1;
        // A JSON read has only null values.
        if (!IsReadOnly("ZPL", "{}{\"media.draft_mode\":null,\"device.languages\":null}")
            || IsReadOnly("ZPL", "{}{\"media.draft_mode\":\"on\"}") || IsReadOnly("ZPL", "{}{}")
            || IsReadOnly("ZPL", "{}{bad")) return 1;
        if (WrongLanguage("CPL", "<STX>v") == null) return 1;
        if (WrongLanguage("DPL", "<STX>KF2") != null) return 1;
        if (WrongLanguage("DPL", "^XA^XZ") == null || WrongLanguage("DPL", "!QS") == null) return 1;
        if (!IsReadOnly("DPL", "<STX>v") || !IsReadOnly("DPL", "<STX>KC")
            || IsReadOnly("DPL", "<STX>KF2") || IsReadOnly("DPL", "<SOH>*")) return 1;

        if (WindowsScript("printers") == null || WindowsScript("del *") != null) return 1; // the verb and nothing else

        if (!IsJAdmin("TorleNor Printer Administrator v1.5.5386")
            || !IsJAdmin("Cognitive Drucker-Administrator v1.5")   // German locale
            || !IsJAdmin("Tally Weltanex Printer Administrator v1.5"))
            return 1;
        if (IsJAdmin("Devices and Printers") || IsJAdmin("Print Management")
            || IsJAdmin(null)) return 1;
        // PrinterHolders never returns null; this only checks that it runs to the end without
        // throwing.
        if (PrinterHolders() == null) return 1;                    // must complete, whatever is open

        if (Cap(new string('x', OutputCap + 5)).Length <= OutputCap) return 1;
        // The ";ps=1" check passes only where Windows PowerShell itself is present.
        if (!Path.IsPathRooted(PowerShellExe) || !EnvLine().EndsWith(";ps=1")) return 1;
        string probe = Path.GetTempFileName();
        try
        {
            if (FirstExisting(probe + ".none", probe) != probe
                || FirstExisting(probe + ".none") != null) return 1;
        }
        finally { File.Delete(probe); }
        // Actually starts PowerShell, so the check needs a working PowerShell on this PC.
        if (!RunPowerShell("Write-Output 'ai-check'", false).Contains("ai-check")) return 1;
        Stop();
        return 0;
    }

    // The first of the paths that exists, or null.
    private static string FirstExisting(params string[] paths) => Array.Find(paths, File.Exists)!;

    /// <summary>
    /// One line: build with UBR appended after a dot when present, version, edition, architecture,
    /// elevated 0 or 1, and ps = 0 none, 1 Windows PowerShell, 7 PowerShell 7.
    /// </summary>
    public static string EnvLine()
    {
        string build = "", release = "", edition = "";
        object? ubr = null;
        try
        {
            using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            build = k?.GetValue("CurrentBuild") as string ?? "";
            ubr = k?.GetValue("UBR");
            // DisplayVersion is preferred, with ReleaseId as the fallback.
            release = k?.GetValue("DisplayVersion") as string ?? k?.GetValue("ReleaseId") as string ?? "";
            edition = k?.GetValue("EditionID") as string ?? "";
        }
        catch { }
        bool elevated = false;
        try
        {
            // Any failure here leaves elevated at 0; registry failures above leave their fields
            // empty.
            elevated = new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent())
                .IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        }
        catch { }
        return "build=" + build + (ubr != null ? "." + ubr : "")
            + ";ver=" + release + ";ed=" + edition
            + ";arch=" + RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant()
            + ";elevated=" + (elevated ? "1" : "0")
            + ";ps=" + (NoPowerShell != null ? "0" : PowerShellExe == WindowsPowerShell ? "1" : "7");
    }
}
