using System.Text;
using PelreRio;
using Xunit;

namespace AiTechnicianClient.Tests;

[Collection("harness")]
public class PrinterTests
{
    readonly Harness h;

    public PrinterTests(Harness harness) { h = harness; h.EnsurePrinter(); }

    const string P = Harness.Printer;

    [Fact]
    public async Task StatusQueryReturnsThePrintersStatus()
        => Assert.Equal("R00000\r\n", await h.Command("printer_command", "printer", P, "command", "!QS"));

    [Fact]
    public async Task WrongLanguageIsRefusedUnsentAndAPrintExpectsNoReply()
    {
        await h.Command("printer_command", "printer", P, "command", "!QS");
        int before = h.Received().Length;
        Assert.Equal("not sent: " + AiTools.WrongLanguage("CPL", "^XA^XZ"), await h.Command("printer_command", "printer", P, "command", "^XA^XZ"));
        Assert.Equal(before, h.Received().Length);
        Assert.Equal("sent, no reply expected", await h.Command("printer_command", "printer", P, "command", "!PRINT TESTLABEL"));
    }

    [Fact]
    public async Task ASettingChangeShowsTheOldValueAboveTheResult()
    {
        string Set(string value) => "! 0 0 0 0\r\nVARIABLE BACKLIGHT " + value + "\r\nVARIABLE WRITE\r\nEND";
        await h.Command("printer_command", "printer", P, "command", Set("DIM"));
        string result = await h.Command("printer_command", "printer", P, "command", Set("OFF"));
        Assert.StartsWith("Before: BACKLIGHT DIM\r\n", result);
        Assert.Equal("BACKLIGHT OFF\r\n", await h.Command("printer_command", "printer", P, "command", "! 0 0 0 0\r\nVARIABLE BACKLIGHT ?\r\nEND"));
    }

    [Fact]
    public async Task APrinterStreamingUnaskedGetsNothingWritten()
    {
        try
        {
            await h.Command("printer_command", "printer", P, "command", "!QIB");
            int before = h.Received().Length;
            Assert.Equal(AiTools.Streaming, await h.Command("printer_command", "printer", P, "command", "!QS"));
            Assert.Equal(before, h.Received().Length);
        }
        finally { h.StartPrinter(); }
    }

    [Fact]
    public async Task SnapshotWritesItsFileUnderTheRunFolder()
    {
        string answer = await h.Command("snapshot", "printer", P);
        string path = answer.Substring(0, answer.IndexOf('\r'));
        Assert.Equal(Path.GetFullPath(Path.Combine(Program.InstallDir, "backups")), Path.GetDirectoryName(Path.GetFullPath(path)));
        Assert.Contains("!QS => R00000", File.ReadAllText(path));
        Assert.EndsWith(File.ReadAllText(path), answer);
    }

    [Fact]
    public async Task CalibrateSendsWhatCplBytesGivesForEachLanguage()
    {
        async Task<byte[]> Sent(params string[] args)
        {
            int before = h.Received().Length;
            await h.Command("calibrate", args);
            return h.Received().Skip(before).ToArray();
        }
        Assert.Equal(CplBytes.FeedTypeCommand("BAR").Concat(CplBytes.CalibrateCommand()), await Sent("printer", P, "feed", "BAR"));
        Assert.Equal(CplBytes.ZebraCalibrate("ZPL", "GAP").SelectMany(c => CplBytes.ToWireBytes(c, "ZPL")), await Sent("printer", P, "feed", "GAP", "lang", "ZPL"));
        Assert.Equal(CplBytes.ZebraCalibrate("EPL", "CONTINUOUS").SelectMany(c => CplBytes.ToWireBytes(c, "EPL")), await Sent("printer", P, "feed", "CONTINUOUS", "lang", "EPL"));
    }

    [Fact]
    public async Task RestoreFontStoresTheFontAndRefusesAnUnknownOne()
    {
        Assert.StartsWith("Font uffontb stored (6222 bytes), printer ready", await h.Command("restore_font", "printer", P, "font", "uffontb"));
        Assert.Equal(CplBytes.FontFile("uffontb"), File.ReadAllBytes(Path.Combine(h.PrinterDir, "uffontb")));
        Assert.StartsWith("not sent: unknown font uffontz", await h.Command("restore_font", "printer", P, "font", "uffontz"));
    }

    [Fact]
    public async Task AnEmptyPrinterMeansTheFirstUsbPrinter()
    {
        var none = await Assert.ThrowsAsync<InvalidOperationException>(() => h.Command("test_print"));
        Assert.Equal("no USB printer on this PC", none.Message);
    }
}
