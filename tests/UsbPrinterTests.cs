using System.Net;
using System.Net.Sockets;
using PelreRio;
using Xunit;

namespace AiTechnicianClient.Tests;

public class UsbPrinterTests
{
    [Fact]
    public void ReadGathersWhatFollowsCloselyAndIsEmptyWhenNothingCame()
    {
        // Port 0 lets the system pick a free port, which is then read back from LocalEndpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            using var usb = new UsbPrinter("tcp://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
            using var printer = listener.AcceptTcpClient();
            var wire = printer.GetStream();
            // Nothing has been sent yet, so Read returns empty when its timeout ends.
            Assert.Empty(usb.Read(100));

            usb.Write([(byte)'!', (byte)'Q', (byte)'S', 13]);
            var got = new byte[4];
            Assert.Equal(4, wire.Read(got, 0, 4));
            Assert.Equal("!QS\r", System.Text.Encoding.ASCII.GetString(got));

            wire.Write([(byte)'R', (byte)'0'], 0, 2);
            // The reply arrives in two parts 40 ms apart, and a single Read(500) must join them
            // into "R000".
            Thread.Sleep(40);
            wire.Write([(byte)'0', (byte)'0'], 0, 2);
            Assert.Equal("R000", System.Text.Encoding.ASCII.GetString(usb.Read(500)));
            // The reply was consumed by the previous read.
            Assert.Empty(usb.Read(100));
        }
        finally { listener.Stop(); }
    }

    [Fact]
    public void UsbIdOpensThroughItsInterfacePath()
        => Assert.Equal(@"\\?\usb#vid_1840&pid_0100#l214950545#{28d78fad-5a12-11d1-ae5b-0000f803a8c2}",
            UsbPrinter.InterfacePath(@"USB\VID_1840&PID_0100\L214950545"));

    [Fact]
    public void LanguageComesFromTheIdFirstThenTheText()
    {
        // The command set in the ID wins over the text. ZPL comes first in "ZPL,EPL".
        Assert.Equal("ZPL", UsbPrinter.Language("MFG:Zebra;COMMAND SET:ZPL,EPL;MDL:GK420d;", "Cognitive", null));
        Assert.Equal("EPCL", UsbPrinter.Language("MFG:Zebra;CMD:EPCL;", "x", null));
        // The ID names no language this recognizes, so "CPL" comes from the text.
        Assert.Equal("CPL", UsbPrinter.Language("MFG:HP;CMD:PCL,PJL;", "Cognitive DLX", null));
        // Neither the ID nor the text gives a language here.
        Assert.Null(UsbPrinter.Language(null, "Zebra P330i", null));
        // The third argument is used when the ID and the text give none.
        Assert.Equal("ZPL", UsbPrinter.Language(null, "HP LaserJet", "ZPL"));
    }
}
