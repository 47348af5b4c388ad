using System.Drawing;
using System.Text;
using Microsoft.Win32;
using PelreRio;
using Xunit;

namespace AiTechnicianClient.Tests;

[Collection("harness")]
public class PrintingTests
{
    readonly Harness h;

    public PrintingTests(Harness harness) { h = harness; h.EnsurePrinter(); }

    const string Queue = "Label_Printer";

    // A PDF of blank 4 x 6 inch pages.
    static string Pdf(int pages)
    {
        // Object 1 is the catalog and object 2 the page tree, so page objects are numbered from 3;
        // for pages = 2, Kids reads "3 0 R 4 0 R".
        var objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [" + string.Join(" ", Enumerable.Range(3, pages).Select(i => i + " 0 R")) + "] /Count " + pages + " >>" };
        objects.AddRange(Enumerable.Repeat("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 288 432] >>", pages));
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        // Each offset is taken before its object is appended, so it points at "N 0 obj". The text
        // is all ASCII, so the character count equals the byte offset in the file.
        for (int i = 0; i < objects.Count; i++) { offsets.Add(pdf.Length); pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n"); }
        int xref = pdf.Length;
        // Entry 0 is the free-list head, which is why the xref count and /Size are one more than
        // the object count.
        pdf.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        // The padded offset plus " 00000 n \n" makes each entry 20 bytes, the fixed width an xref
        // row needs.
        foreach (var o in offsets) pdf.Append($"{o:D10} 00000 n \n");
        pdf.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        // The page count is part of the file name, and the answers below are checked against that
        // name.
        string path = Path.Combine(Path.GetTempPath(), $"label-{pages}.pdf");
        File.WriteAllText(path, pdf.ToString());
        return path;
    }

    async Task<string> PrintReachesThePrinter(string path, string arg = "path")
    {
        // The baseline is read only after this query has returned, so the wait below needs bytes
        // that arrive after it.
        await h.Command("printer_command", "printer", Harness.Printer, "command", "!QS");
        int before = h.Received().Length;
        string answer = await h.Command("print_file", arg, path, "printer", Queue);
        // The reply text alone does not show that the queue delivered anything, so this waits up
        // to 30 s for the printer to receive bytes.
        Harness.Until(() => h.Received().Length > before, 30000);
        return answer;
    }

    [Fact]
    public async Task PrintFileSendsAnImageAndATwoPagePdfToTheQueue()
    {
        string png = Path.Combine(Path.GetTempPath(), "label.png");
        using (var bmp = new Bitmap(120, 60)) bmp.Save(png, System.Drawing.Imaging.ImageFormat.Png);
        Assert.Equal("sent 1 page(s) of label.png to " + Queue, await PrintReachesThePrinter(png));
        Assert.Equal("sent 2 page(s) of label-2.pdf to " + Queue, await PrintReachesThePrinter(Pdf(2)));
    }

    [Fact]
    public async Task PrintFileByUrlPrintsATestLabelFromTheLabelServer()
    {
        h.EnsureLabels();
        Assert.Equal("sent 1 page(s) of test-label-4x6.pdf to " + Queue,
            await PrintReachesThePrinter(FilePrint.LabelUrl + "test-label-4x6.pdf", "url"));
    }

    [Fact]
    public async Task PrintFileRefusesWhatItDoesNotPrint()
    {
        // 21 pages is one more than the 20-page limit.
        var many = await Assert.ThrowsAsync<InvalidOperationException>(() => h.Command("print_file", "path", Pdf(21), "printer", Queue));
        Assert.Equal("21 pages, print_file stops at 20", many.Message);
        string text = Path.Combine(Path.GetTempPath(), "notes.txt");
        File.WriteAllText(text, "notes");
        Assert.StartsWith("print_file prints PDF and image files only", await h.Command("print_file", "path", text, "printer", Queue));
        Assert.Equal("file not found: /nowhere/label.pdf", await h.Command("print_file", "path", "/nowhere/label.pdf", "printer", Queue));
        // A URL that is not under FilePrint.LabelUrl is refused, even when its path looks like a
        // test label.
        Assert.StartsWith("not printed: print_file only downloads test labels", await h.Command("print_file", "url", "http://127.0.0.1:9/test-labels/a.pdf", "printer", Queue));
    }

    [Fact]
    public async Task SendToPrinterPassesTheWireBytesThroughTheQueue()
    {
        await h.Command("printer_command", "printer", Harness.Printer, "command", "!QS");
        byte[] wire = CplBytes.ToWireBytes("!PRINT TESTLABEL", "CPL");
        int before = h.Received().Length;
        Assert.Equal($"sent {wire.Length} bytes to the Windows queue {Queue}",
            await h.Command("send_to_printer", "printer", Harness.Printer, "command", "!PRINT TESTLABEL"));
        Harness.Until(() => h.Received().Length >= before + wire.Length, 30000);
        // The queue must pass the wire encoding through byte for byte.
        Assert.Equal(wire, h.Received().Skip(before));
        // No queue prints to this address.
        Assert.Equal("no Windows queue prints to tcp://127.0.0.2:9100", await h.Command("send_to_printer", "printer", "tcp://127.0.0.2:9100", "command", "!QS"));
    }

    [Fact]
    public void PortOfAUsbInterfacePathReadsTheRegistry()
    {
        const string path = @"\\?\usb#vid_1840&pid_0100#l214950545#{28d78fad-5a12-11d1-ae5b-0000f803a8c2}";
        // With no key yet this is null. Writing the key under HKLM needs administrator rights.
        Assert.Null(DriverPrint.PortOf(path));
        using (var key = Registry.LocalMachine.CreateSubKey(DriverPrint.KeyOf(path)))
        {
            key.SetValue("Base Name", "USB");
            key.SetValue("Port Number", 1);
        }
        // The base name and the port number padded to three digits: "USB" and 1 give "USB001".
        Assert.Equal("USB001", DriverPrint.PortOf(path));
    }
}
