using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using PelreRio;
using Xunit;

namespace AiTechnicianClient.Tests;

// NetPrinters.Scan probes every address of every local /24: these tests run only inside the network
// namespaces that scripts/test.sh makes, and check that first.
[Collection("harness")]
public class NetScanTests(Harness h)
{
    static string InsideNamespaces()
    {
        string? ns = Environment.GetEnvironmentVariable("AITECH_PRINTER_NS");
        Assert.False(string.IsNullOrEmpty(ns), "run through scripts/test.sh, which makes the network namespaces");
        var addresses = NetworkInterface.GetAllNetworkInterfaces().Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses).Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
            .Select(a => a.Address.ToString()).ToList();
        Assert.NotEmpty(addresses);
        Assert.All(addresses, a => Assert.StartsWith("10.77.0.", a));
        return ns!;
    }

    static void Run(string file, string args)
    {
        using var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false })!;
        p.WaitForExit();
    }

    [Fact]
    public async Task NetPrintersOffersWhatAnswersOnTheNetwork()
    {
        string ns = InsideNamespaces();
        // A Windows queue whose printer is not there.
        Run("lpadmin", "-p Far_Printer -v socket://10.77.0.5:9100 -m raw");
        Process? printer = null;
        try
        {
            Assert.Equal("none", await h.Command("net_printers"));
            var far = (await NetPrinters.Scan()).Single(f => f.Ip == "10.77.0.5");
            Assert.Equal("Windows queue Far_Printer (Local Raw Printer); port 9100 not answering", far.Who);
            Assert.False(NetPrinters.Listable(far));

            printer = Process.Start(new ProcessStartInfo("ip", $"netns exec {ns} dotnet \"{Path.Combine(Harness.Root, "stubs/Printer/bin/Debug/net10.0/Printer.dll")}\" " +
                $"--bind 10.77.0.9 --port 9100 --web 80 --dir \"{Path.Combine(h.PrinterDir, "far")}\"") { UseShellExecute = false, RedirectStandardOutput = true })!;
            Harness.Until(() => { try { using var c = new TcpClient("10.77.0.9", 9100); return true; } catch (SocketException) { return false; } }, 30000);
            var offered = NetPrinters.Parse(await h.Command("net_printers"));
            var found = Assert.Single(offered);
            Assert.Equal("10.77.0.9", found.Ip);
            Assert.Equal("web page: Cognitive DLX label printer", found.Who);
            Assert.Equal("CPL", found.Lang);
        }
        finally
        {
            try { printer?.Kill(); } catch (InvalidOperationException) { }
            Run("lpadmin", "-x Far_Printer");
        }
    }
}
