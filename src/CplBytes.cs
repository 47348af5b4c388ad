namespace PelreRio;

// Byte-level helpers, no Windows dependencies so the logic can be checked with
// `pelrerio --check` on any OS.
internal static class CplBytes
{
    // Each character's low byte is sent as is; the text is not UTF-8 encoded.
    public static byte[] ToSendBytes(string text)
    {
        text ??= "";
        // One byte per char, so byte index i always matches char index i.
        var buf = new byte[text.Length];
        for (int i = 0; i < text.Length; i++)
            buf[i] = (byte)text[i];
        return buf;
    }

    // Every CPL command ends in '\r'. EPL and CPCL end in "\r\n". EPCL cannot send
    // '\n' at all, so newlines become the ESC ... '\r' framing and leading ESCs strip
    // per line.
    public static byte[] ToWireBytes(string text, string lang = "CPL")
    {
        if (lang == "DPL")
            return ToDplBytes(text);

        if (lang == "EPL" || lang == "CPCL")
            return ToSendBytes((text ?? "").EndsWith("\n") ? text : (text ?? "") + "\r\n");

        if (lang == "EPCL")
        {
            var sb = new System.Text.StringBuilder();
            // "\r\n" is replaced before lone '\r', so every line-ending style splits into the same
            // lines.
            foreach (var line in (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
            {
                // Every leading ESC is removed before one is added, so a line typed with its own
                // ESC is not sent with two.
                string l = line.TrimStart('\x1B');
                // Whitespace-only lines are dropped, so " \r\n" gives zero bytes. Other lines keep
                // their inner and trailing spaces.
                if (l.Trim().Length > 0)
                    sb.Append('\x1B').Append(l).Append('\r');
            }
            return ToSendBytes(sb.ToString());
        }

        byte[] buf = ToSendBytes(text);
        // One '\r' is added unless the last byte already is one. "!PRINT TESTLABEL" is 16 chars,
        // so it becomes 17 bytes. Empty or null input becomes a single '\r'.
        if (buf.Length > 0 && buf[^1] == (byte)'\r')
            return buf;
        var outb = new byte[buf.Length + 1];
        Array.Copy(buf, outb, buf.Length);
        outb[buf.Length] = (byte)'\r';
        return outb;
    }

    // Markers: <CR> = CR, <ESC> = ESC; leading <STX> or <SOH> = command package.
    // The CR after the command string is added automatically.
    public static byte[] ToDplBytes(string text)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var line in DplLines(text))
        {
            if (line.Kind == "CR") sb.Append('\r');
            else if (line.Kind == "ESC") sb.Append('\x1B');
            else
            {
                sb.Append(line.Kind == "SOH" ? '\x01' : '\x02');
                sb.Append(line.Body);
                // Only STX commands listed in DplNoCr skip the CR. An SOH line always gets one,
                // even with body "K}Q".
                if (line.Kind != "STX" || Array.IndexOf(DplNoCr, line.Body) < 0)
                    sb.Append('\r');
            }
        }
        return ToSendBytes(sb.ToString());
    }

    // One DPL line: Kind is CR, ESC or STX/SOH; Body is the command text.
    public struct DplCmd
    {
        /// <summary>
        /// Body is left null for CR and ESC entries.
        /// </summary>
        public string Kind;
        public string Body;
    }

    public static List<DplCmd> DplLines(string? text)
    {
        var commands = new List<DplCmd>();
        foreach (var line in (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            string t = line.Trim();
            if (t.Length == 0) continue;
            // "<CR>" matches in any case, but a bare "CR" only in upper case. Either way the line
            // becomes a CR byte, not an STX command named CR.
            if (t.Equals("<CR>", StringComparison.OrdinalIgnoreCase) || t == "CR")
                commands.Add(new DplCmd { Kind = "CR" });
            else if (t.Equals("<ESC>", StringComparison.OrdinalIgnoreCase) || t == "ESC")
                commands.Add(new DplCmd { Kind = "ESC" });
            else
            {
                // A line without a marker is sent as an STX command. The body after a marker is
                // not trimmed, so "<STX> v" has body " v" and matches no read command.
                string kind = "STX", body = t;
                if (t.StartsWith("<STX>", StringComparison.OrdinalIgnoreCase)) { kind = "STX"; body = t[5..]; }
                else if (t.StartsWith("<SOH>", StringComparison.OrdinalIgnoreCase)) { kind = "SOH"; body = t[5..]; }
                else if (t[0] == '\x02') { kind = "STX"; body = t[1..]; }
                else if (t[0] == '\x01') { kind = "SOH"; body = t[1..]; }
                if (body.EndsWith("<CR>", StringComparison.OrdinalIgnoreCase))
                    body = body[..^4];
                body = body.TrimEnd('\r'); // the CR is sent automatically after the command
                commands.Add(new DplCmd { Kind = kind, Body = body });
            }
        }
        return commands;
    }

    // K}Q/K}A/K}M are sent without a trailing CR. DplReads are the STX commands whose
    // replies are worth waiting for.
    static readonly string[] DplNoCr = ["K}Q", "K}A", "K}M"];
    static readonly string[] DplReads = ["v", "KC", "KcQQQ;", "KcQQK;", "WX", "KnRH;", "!H"];

    // True only if every line is one of the DPL read commands.
    public static bool IsDplRead(string? text)
    {
        var commands = DplLines(text);
        // Empty input is not a read. A CR or ESC line, or any body not matching exactly and
        // case-sensitively, makes the whole text a non-read.
        if (commands.Count == 0) return false;
        foreach (var c in commands)
        {
            if (c.Kind != "STX" || Array.IndexOf(DplReads, c.Body) < 0)
                return false;
        }
        return true;
    }

    // How long to wait before the first reply: K}Q and KC take longer, a CR as well,
    // everything else is immediate.
    public static int DplFirstWait(string? text, string lang)
    {
        if (lang != "DPL") return 1000;
        // The result is the largest wait of any line and never below 1000. "<STX>KC\n<CR>" gives
        // 3000, and non-DPL input always gets 1000.
        int wait = 1000;
        foreach (var c in DplLines(text))
        {
            if (c.Kind == "STX" && c.Body == "K}Q") wait = Math.Max(wait, 7000);
            else if (c.Kind == "STX" && c.Body == "KC") wait = Math.Max(wait, 2500);
            else if (c.Kind == "CR") wait = Math.Max(wait, 3000);
        }
        return wait;
    }

    // Text with control characters is shown as hex instead of reinterpreted.
    public static string FormatReply(byte[] data)
    {
        // Tab, LF and CR still count as text. Any other byte outside 32..126 turns the whole reply
        // into dashed hex, e.g. "52-00". An empty reply gives "".
        foreach (byte b in data)
            if (b != 9 && b != 10 && b != 13 && (b < 32 || b > 126))
                return BitConverter.ToString(data);
        var chars = new char[data.Length];
        for (int i = 0; i < data.Length; i++)
            chars[i] = (char)data[i];
        return new string(chars);
    }

    // The fonts that can be restored, and the reply that tells us the printer is ready again.
    public static readonly string[] Fonts = ["uffonta", "uffontb", "uffontd"];
    public static readonly System.Text.RegularExpressions.Regex PrinterReady = new(@"[RoOU]00000");

    /// <summary>
    /// Returns 0 when every check passes, 1 at the first failure.
    /// </summary>
    public static int Check()
    {
        var bytes = ToSendBytes("! 0 0 0 0\nEND");
        byte[] expected = [(byte)'!', (byte)' ', (byte)'0', (byte)' ', (byte)'0', (byte)' ',
            (byte)'0', (byte)' ', (byte)'0', (byte)'\n', (byte)'E', (byte)'N', (byte)'D'];
        if (bytes.Length != expected.Length) return 1;
        for (int i = 0; i < expected.Length; i++)
            if (bytes[i] != expected[i]) return 1;

        // a CPL command gets exactly one terminating '\r'
        var testLabel = ToWireBytes("!PRINT TESTLABEL", "CPL");
        // 16 chars plus one '\r'. Index 15 is the final 'L', so no second '\r' was inserted.
        if (testLabel.Length != 17 || testLabel[^1] != (byte)'\r') return 1;
        if (testLabel[0] != (byte)'!' || testLabel[15] != (byte)'L') return 1;

        var testLabelCr = ToWireBytes("!PRINT TESTLABEL\r", "CPL");
        if (testLabelCr.Length != 17 || testLabelCr[^1] != (byte)'\r') return 1;

        if (WaitsForReply("!PRINT TESTLABEL")) return 1;
        if (!WaitsForReply("!SHOW MODELNUMBER")) return 1;

        var cal = CalibrateCommand();
        byte[] calExpected = ToSendBytes("!! 0 0 0 0\n! 0 0 0 0\nV INDEX SETTING CALIBRATE\nEND\n");
        if (cal.Length != calExpected.Length || cal[^1] != (byte)'\n') return 1;
        for (int i = 0; i < calExpected.Length; i++)
            if (cal[i] != calExpected[i]) return 1;

        if (!HasC3P(new byte[] { (byte)'C', (byte)'3', (byte)'P' })) return 1;
        if (HasC3P(new byte[] { (byte)'C', (byte)'3', (byte)'F' })) return 1;

        string gap = System.Text.Encoding.ASCII.GetString(FeedTypeCommand("GAP"));
        string bar = System.Text.Encoding.ASCII.GetString(FeedTypeCommand("BAR"));
        string con = System.Text.Encoding.ASCII.GetString(FeedTypeCommand("CONTINUOUS"));
        if (gap != "!! 0 0 0 0\n! 0 0 0 0\nVARIABLE INDEX ON\nVARIABLE FEED_TYPE GAP \nVARIABLE WRITE\nEND\n") return 1;
        if (bar != "!! 0 0 0 0\n! 0 0 0 0\nVARIABLE INDEX ON\nVARIABLE FEED_TYPE BAR \nVARIABLE WRITE\nEND\n") return 1;
        if (con != "!! 0 0 0 0\n! 0 0 0 0\nVARIABLE INDEX OFF\nVARIABLE WRITE\nEND\n") return 1;

        if (string.Join("|", ZebraCalibrate("ZPL", "CONTINUOUS")) != "^XA^MNN^JUS^XZ") return 1;
        if (string.Join("|", ZebraCalibrate("EPL", "CONTINUOUS")) != "\r\nQ24,0\r\n") return 1;

        // EPL: a command that already ends "\r\n" must not gain another "\r\n" on the wire.
        if (System.Text.Encoding.ASCII.GetString(ToWireBytes("UQ", "EPL")) != "UQ\r\n") return 1;
        if (ToWireBytes("U\r\n", "EPL").Length != 3) return 1;

        // CPCL lines end in "\r\n".
        if (System.Text.Encoding.ASCII.GetString(ToWireBytes("! U1 getvar \"appl.name\"", "CPCL"))
            != "! U1 getvar \"appl.name\"\r\n") return 1;
        if (!WaitsForReply("! U1 getvar \"appl.name\"", "CPCL")) return 1;

        // EPCL: a command line may itself start with ESC and '\n' can't be sent, so
        // newlines become the ESC '\r' framing and leading ESCs strip per line.
        if (System.Text.Encoding.ASCII.GetString(
                ToWireBytes("T 10 10 0 0 0 30 0 Hi\r\n\x1BI\n\n", "EPCL"))
            != "\x1BT 10 10 0 0 0 30 0 Hi\r\x1BI\r") return 1;
        if (ToWireBytes(" \r\n", "EPCL").Length != 0) return 1;

        // DPL: STX <cmd> + CR, SOH <cmd> + CR, <CR> and <ESC> as single bytes
        var dpl = ToWireBytes("<STX>KF2", "DPL");
        if (dpl.Length != 5 || dpl[0] != 0x02 || dpl[1] != 'K' || dpl[2] != 'F'
            || dpl[3] != '2' || dpl[4] != 0x0D) return 1;
        var bare = ToWireBytes("<STX>K}Q", "DPL"); // no CR
        if (bare.Length != 4 || bare[0] != 0x02 || bare[3] != (byte)'Q') return 1;
        var soh = ToWireBytes("<SOH>*", "DPL");
        if (soh.Length != 3 || soh[0] != 0x01 || soh[1] != '*' || soh[2] != 0x0D) return 1;
        if (ToWireBytes("<CR>\n<ESC>", "DPL").Length != 2
            || ToWireBytes("<CR>\n<ESC>", "DPL")[0] != 0x0D
            || ToWireBytes("<CR>\n<ESC>", "DPL")[1] != 0x1B) return 1;
        // only the DPL read commands are waited for
        if (!IsDplRead("<STX>v")) return 1;
        if (!IsDplRead("<STX>KC\n<STX>!H")) return 1;
        if (IsDplRead("<STX>KF2")) return 1;
        if (IsDplRead("<STX>K}Q")) return 1;
        if (IsDplRead("")) return 1;
        // and the first wait must cover the slow ones
        if (DplFirstWait("<STX>K}Q", "DPL") != 7000) return 1;
        if (DplFirstWait("<STX>K}A", "DPL") != 1000) return 1;
        if (DplFirstWait("<CR>", "DPL") != 3000) return 1;
        if (DplFirstWait("<STX>v", "DPL") != 1000) return 1;
        if (DplFirstWait("<STX>KC", "DPL") != 2500) return 1;
        if (DplFirstWait("UQ", "EPL") != 1000) return 1;

        // each language has its own test print
        if (TestPrint("ZPL") != "~WC") return 1;
        if (TestPrint("EPL") != "\r\nU\r\n") return 1;
        if (TestPrint("CPL") != "!PRINT TESTLABEL\r!L") return 1;
        if (TestPrint("DPL") != "<STX>T") return 1;

        // ZPL: media setting plus ~JC; EPL: xa
        if (string.Join("|", ZebraCalibrate("ZPL", "BAR")) != "^XA^MNM^JUS^XZ|~JC") return 1;
        if (ZebraCalibrate("EPL", "GAP")[0] != "\r\nxa\r\n") return 1;

        // languages other than CPL always wait for a reply
        if (!WaitsForReply("~WC", "ZPL")) return 1;
        if (WaitsForReply("!PRINT TESTLABEL", "CPL")) return 1;

        // every embedded restore font is findable and starts with "!S~"
        foreach (var font in Fonts)
        {
            var file = FontFile(font);
            // Each font must be at least 1000 bytes and start with "!S~".
            if (file == null || file.Length < 1000 || file[0] != 0x21 || file[1] != 0x53 || file[2] != 0x7E) // "!S~"
                return 1;
        }
        if (FontFile("uffontz") != null) return 1; // unknown font must not resolve
        if (!PrinterReady.IsMatch("R00000\r\n")) return 1;
        if (PrinterReady.IsMatch("H00100")) return 1; // an error reply must not look ready

        // RestoreFont writes the config-mode command, then the font.
        var sent = new List<int>();
        int reads = 0;
        string note = RestoreFont("uffontb",
            data => sent.Add(data.Length),
            () => ++reads >= 3 ? ToSendBytes("R00000") : []);
        if (!note.StartsWith("Font uffontb stored (6222 bytes)")
            || sent.Count != 2 || sent[1] != 6222)
            return 1;
        if (!RestoreFont("x", _ => { }, () => []).StartsWith("not sent")) return 1;
        return 0;
    }

    /// <summary>
    /// Built with ToSendBytes, so it ends in '\n' with no '\r' added.
    /// </summary>
    public static byte[] CalibrateCommand()
        => ToSendBytes("!! 0 0 0 0\n! 0 0 0 0\nV INDEX SETTING CALIBRATE\nEND\n");

    public static byte[] FeedTypeCommand(string feed)
    {
        // CONTINUOUS = no gap sensing = INDEX OFF.
        string variable = feed == "CONTINUOUS" ? "VARIABLE INDEX OFF\n"
            : "VARIABLE INDEX ON\nVARIABLE FEED_TYPE " + feed + " \n";
        // The feed name goes in verbatim, followed by a space before '\n'. The self-check expects
        // that trailing space.
        return ToSendBytes("!! 0 0 0 0\n! 0 0 0 0\n" + variable + "VARIABLE WRITE\nEND\n");
    }

    public static byte[]? FontFile(string font)
    {
        // Only names in Fonts are looked up, so the caller cannot reach other embedded resources.
        // A listed font missing from the assembly also gives null.
        if (Array.IndexOf(Fonts, font) < 0) return null;
        using var stream = typeof(CplBytes).Assembly.GetManifestResourceStream("font-" + font);
        if (stream == null) return null;
        var mem = new MemoryStream();
        stream.CopyTo(mem);
        return mem.ToArray();
    }

    // The printer is put in config mode (VARIABLE USER_FEEDBACK ON) before the font is sent.
    public static string RestoreFont(string font, Action<byte[]> write, Func<byte[]> read)
    {
        var data = FontFile(font);
        if (data == null)
            return "not sent: unknown font " + font + ". Fonts: " + string.Join(", ", Fonts);
        // This command uses "\r\n" line ends, unlike the "\n" ones in CalibrateCommand and
        // FeedTypeCommand.
        write(ToSendBytes("! 0 0 0 0\r\nVARIABLE USER_FEEDBACK ON\r\nEND\r\n"));
        // The reply to the config command is read and discarded.
        read();
        // settle time before the font, so the config-mode command's reply is not mixed into it
        System.Threading.Thread.Sleep(2000);
        write(data);
        // wait up to 120 s for a ready reply
        var replies = new System.Text.StringBuilder();
        var start = DateTime.UtcNow;
        // Starting at the same time as start means the first "!QS" goes out only after 10 s of
        // waiting.
        var nextQs = DateTime.UtcNow;
        // The replies as plain text for the ready match, since FormatReply turns a whole read with
        // one control byte in it into hex.
        var text = new System.Text.StringBuilder();
        // Elapsed time is checked only between reads, so a read that blocks can push the total
        // past 120 s.
        while ((DateTime.UtcNow - start).TotalSeconds < 120)
        {
            var reply = read();
            replies.Append(FormatReply(reply));
            foreach (byte b in reply) text.Append((char)b);
            // PrinterReady is unanchored and is matched against every reply so far, not just the
            // latest read, so a ready token split across two reads still matches.
            if (PrinterReady.IsMatch(text.ToString()))
                return "Font " + font + " stored (" + data.Length + " bytes), printer ready after "
                    + (int)(DateTime.UtcNow - start).TotalSeconds
                    + " s. Print a self-test to confirm.";
            // "!QS" is sent every 10 s while waiting, not on every read.
            if ((DateTime.UtcNow - nextQs).TotalSeconds >= 10)
            {
                write(ToWireBytes("!QS", "CPL"));
                nextQs = DateTime.UtcNow;
            }
        }
        return "Font " + font + " sent (" + data.Length + " bytes) but no ready reply in 120 s. "
            + "Last reply: " + (replies.Length == 0 ? "none"
            : replies.ToString(Math.Max(0, replies.Length - 200), Math.Min(200, replies.Length)));
    }

    public static bool HasC3P(byte[] data)
    {
        // Arrays shorter than 3 bytes return false without indexing past the end.
        for (int i = 0; i + 2 < data.Length; i++)
            if (data[i] == (byte)'C' && data[i + 1] == (byte)'3' && data[i + 2] == (byte)'P')
                return true;
        return false;
    }

    /// <summary>
    /// Any language other than ZPL, EPL and DPL, including CPCL and EPCL, gets the CPL test print.
    /// </summary>
    public static string TestPrint(string lang)
        => lang == "ZPL" ? "~WC" : lang == "EPL" ? "\r\nU\r\n"
         : lang == "DPL" ? "<STX>T" : "!PRINT TESTLABEL\r!L";

    // ZPL gets the media setting plus "~JC"; EPL gets "xa", or "Q24,0" for continuous media.
    public static string[] ZebraCalibrate(string lang, string feed) => feed == "CONTINUOUS"
        ? [lang == "ZPL" ? "^XA^MNN^JUS^XZ" : "\r\nQ24,0\r\n"]
        // GAP stays media Y, BAR is media M
        : lang == "ZPL" ? ["^XA^MN" + (feed == "BAR" ? "M" : "Y") + "^JUS^XZ", "~JC"]
        : ["\r\nxa\r\n"];

    // Only some CPL commands answer; every other language always gets a reply wait.
    public static bool WaitsForReply(string? text, string lang = "CPL")
    {
        // Null never waits, checked before the language, so even ZPL with null text gets false.
        if (text == null) return false;
        if (lang != "CPL") return true;
        // Matching is by substring anywhere, case-insensitive, so any text containing "!D" or
        // "SHOW " waits.
        string upper = text.ToUpperInvariant();
        return upper.IndexOf("VARIABLE ") >= 0 || upper.IndexOf("SHOW ") >= 0
            || upper.IndexOf("!QR") >= 0 || upper.IndexOf("!QS") >= 0
            || upper.IndexOf("!LS") >= 0 || upper.IndexOf("!D") >= 0
            || upper.IndexOf("INDEX SETTING CALIBRATE") >= 0;
    }
}
