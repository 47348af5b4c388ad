using System.Windows.Forms;
using PelreRio;
using Xunit;

namespace AiTechnicianClient.Tests;

[Collection("harness")]
public class PowerShellTests
{
    readonly Harness h;

    public PowerShellTests(Harness harness) { h = harness; h.EnsurePrinter(); }

    const string Note = "[PowerShell 7, Windows PowerShell is missing on this PC]\r\n";

    [Fact]
    public async Task WindowsQueryRunsPowerShell()
    {
        string answer = await h.Command("windows", "query", "printers");
        Assert.StartsWith(Note + "exit ", answer);
    }

    [Fact]
    public async Task RunPowerShellReturnsOutputAndStandardError()
    {
        Assert.Equal(Note + "exit 0\r\nhello\n", await h.Command("run_powershell", "script", "Write-Output hello"));
        Assert.EndsWith("hello\n\r\nSTDERR:\r\noops\n", await h.Command("run_powershell", "script", "Write-Output hello; [Console]::Error.WriteLine('oops')"));
    }

    [Fact]
    public async Task LongOutputIsCut()
        => Assert.EndsWith("x\r\n[cut at 20000 chars]", await h.Command("run_powershell", "script", "'x' * 30000"));

    [Fact]
    public async Task StopEndsARunningScript()
    {
        var started = DateTime.UtcNow;
        var running = h.Command("run_powershell", "script", "Start-Sleep 60; 'finished'");
        await Task.Delay(3000);
        h.OnUi(() => { Application.OpenForms.OfType<ClientForm>().Single().Controls.OfType<Button>().Single(b => b.Text == "Stop").PerformClick(); return 0; });
        Assert.DoesNotContain("finished", await running);
        Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(30));
    }

    [Fact]
    public async Task EnvGivesTheEnvironmentUsbIdsAndHolders()
    {
        string env = await h.Command("env");
        Assert.Equal(AiTools.EnvLine() + "\r\nusb: \r\nholders: ", env);
        Assert.EndsWith(";ps=7", AiTools.EnvLine());
    }
}
