using PelreRio;
using Xunit;

namespace AiTechnicianClient.Tests;

// The first commit's own self-checks, run as tests.
public class SelfCheckTests
{
    // The program's own self-test, as `mono AiTechnicianClient.exe --check` runs it. MONO_IOMAP=all lets
    // Mono read its C:\ paths as Windows paths.
    [Fact]
    public void CheckRunExitsZero()
    {
        var psi = new System.Diagnostics.ProcessStartInfo("mono", "\"" + typeof(ClientProgram).Assembly.Location + "\" --check") { UseShellExecute = false };
        psi.EnvironmentVariables["MONO_IOMAP"] = "all";
        using var check = System.Diagnostics.Process.Start(psi)!;
        Assert.True(check.WaitForExit(60000));
        Assert.Equal(0, check.ExitCode);
    }

    [Fact]
    public void CplBytesCheckPasses() => Assert.Equal(0, CplBytes.Check());

    [Fact]
    public void NetPrintersCheckPasses() => Assert.Equal(0, NetPrinters.Check());

    [Fact]
    public void FilePrintCheckPasses() => Assert.Equal(0, FilePrint.Check());

    [Fact]
    public void DriverPrintCheckPasses() => Assert.Equal(0, DriverPrint.Check());
}
