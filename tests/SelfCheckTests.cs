using PelreRio;
using Xunit;

namespace AiTechnicianClient.Tests;

// The first commit's own self-checks, run as tests.
public class SelfCheckTests
{
    [Fact]
    public void ClientProgramCheckPasses() => Assert.True(ClientProgram.Check());

    [Fact]
    public void CplBytesCheckPasses() => Assert.Equal(0, CplBytes.Check());

    [Fact]
    public void NetPrintersCheckPasses() => Assert.Equal(0, NetPrinters.Check());

    [Fact]
    public void FilePrintCheckPasses() => Assert.Equal(0, FilePrint.Check());

    [Fact]
    public void DriverPrintKeyAndPort()
    {
        Assert.Equal(@"SYSTEM\CurrentControlSet\Control\DeviceClasses\{28d78fad-5a12-11d1-ae5b-0000f803a8c2}\##?#usb#vid_1840&pid_0100#l214950545#{28d78fad-5a12-11d1-ae5b-0000f803a8c2}\#\Device Parameters",
            DriverPrint.KeyOf(@"\\?\usb#vid_1840&pid_0100#l214950545#{28d78fad-5a12-11d1-ae5b-0000f803a8c2}"));
        Assert.Equal("192.168.1.117", DriverPrint.PortOf("tcp://192.168.1.117:9100"));
    }
}
