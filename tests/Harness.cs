using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using PelreRio;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AiTechnicianClient.Tests;

/// <summary>The relay stand-in on a free loopback port (AITECH_RELAY points the program at it), the stand-ins of
/// stubs/bin on PATH, and one UI thread for the program's windows.</summary>
public sealed class Harness : IDisposable
{
    public const string Passcode = "test-passcode";
    public static readonly string Root = FindRoot();
    readonly Process relay;
    readonly Control ui;
    Process? printer, labels;
    ClientForm? customer;
    RemoteSession? tech;
    /// <summary>The printer stand-in's folder: received.bin holds every byte it got, and the fonts it stored.</summary>
    public readonly string PrinterDir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "printer-" + Guid.NewGuid().ToString("N"))).FullName;
    public const string Printer = "tcp://127.0.0.1:9100";

    public Harness()
    {
        // Mono keeps the registry in files; the tests get their own.
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Directory.CreateDirectory(Path.Combine(PrinterDir, "registry")).FullName);
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Root, "stubs", "bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        int port = FreePort();
        var psi = new ProcessStartInfo("dotnet", $"\"{Path.Combine(Root, "stubs/Relay/bin/Debug/net10.0/Relay.dll")}\" --urls http://127.0.0.1:{port}") { UseShellExecute = false };
        psi.EnvironmentVariables["AITECH_PASSCODE"] = Passcode;
        psi.EnvironmentVariables["AITECH_GRACE_SECONDS"] = "3";
        relay = Process.Start(psi)!;
        Environment.SetEnvironmentVariable("AITECH_RELAY", "http://127.0.0.1:" + port);
        Until(() => Answers(port), 30000);

        Control? made = null;
        var ready = new ManualResetEventSlim();
        var thread = new Thread(() => { made = new Control(); made.CreateControl(); _ = made.Handle; ready.Set(); Application.Run(); });
        thread.SetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();
        ready.Wait();
        ui = made!;
    }

    /// <summary>Starts the printer stand-in on 127.0.0.1:9100, or turns it off and on again.</summary>
    public void StartPrinter()
    {
        if (printer != null) { try { printer.Kill(); } catch (InvalidOperationException) { } printer.WaitForExit(); printer.Dispose(); }
        Assert.False(Answers(9100), "something else listens on 127.0.0.1:9100");
        printer = Process.Start(new ProcessStartInfo("dotnet", $"\"{Path.Combine(Root, "stubs/Printer/bin/Debug/net10.0/Printer.dll")}\" --dir \"{PrinterDir}\"")
            { UseShellExecute = false, RedirectStandardOutput = true })!;
        printer.BeginOutputReadLine();
        Until(() => Answers(9100), 30000);
    }

    /// <summary>Starts the test-label stand-in on 127.0.0.1:443 (labels.example, as scripts/setup.sh readies it).</summary>
    public void EnsureLabels()
    {
        if (labels != null) return;
        string tools = Path.Combine(Root, ".tools", "labels");
        labels = Process.Start(new ProcessStartInfo("dotnet", $"\"{Path.Combine(Root, "stubs/Labels/bin/Debug/net10.0/Labels.dll")}\" "
            + $"--cert \"{Path.Combine(tools, "cert.pem")}\" --key \"{Path.Combine(tools, "key.pem")}\"") { UseShellExecute = false })!;
        Until(() => Answers(443), 30000);
    }

    static bool Answers(int port)
    {
        try { using var c = new TcpClient("127.0.0.1", port); return true; }
        catch (SocketException) { return false; }
    }

    public byte[] Received() => File.Exists(Path.Combine(PrinterDir, "received.bin")) ? File.ReadAllBytes(Path.Combine(PrinterDir, "received.bin")) : [];

    /// <summary>One command through a technician's call to the program's window, started on first use.</summary>
    public void EnsurePrinter() { if (printer == null) StartPrinter(); }

    public async Task<string> Command(string op, params string[] pairs)
    {
        if (customer == null)
        {
            customer = OpenClient(Path.Combine(ClientProgram.Root, "run"));
            tech = await Join(Session(customer)!.Code);
        }
        var args = new Dictionary<string, string>();
        for (int i = 0; i < pairs.Length; i += 2) args[pairs[i]] = pairs[i + 1];
        return await tech!.Command(op, args, 60000);
    }

    static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent!;
        return dir.FullName;
    }

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public static void Until(Func<bool> done, int ms = 15000, string what = "")
    {
        var end = DateTime.UtcNow.AddMilliseconds(ms);
        while (!done()) { Assert.True(DateTime.UtcNow < end, "timed out " + what); Thread.Sleep(50); }
    }

    public T OnUi<T>(Func<T> f) => (T)ui.Invoke(f);

    /// <summary>The program's window as ClientProgram opens it, once its session has its code.</summary>
    internal ClientForm OpenClient(string work)
    {
        var form = OnUi(() => { var f = new ClientForm("AiTechnicianClient.exe", work); f.Show(); return f; });
        Until(() => Session(form)?.Code != null);
        return form;
    }

    internal static RemoteSession? Session(ClientForm form)
        => (RemoteSession?)typeof(ClientForm).GetField("session", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(form);

    internal static Task<RemoteSession> Join(string? code, string passcode = Passcode)
        => RemoteSession.JoinTechnician(code, "tech@example.com", passcode, "test");

    public void Dispose()
    {
        foreach (var p in new[] { relay, printer, labels })
        {
            try { p?.Kill(); } catch (InvalidOperationException) { }
            p?.Dispose();
        }
    }
}

[CollectionDefinition("harness")]
public class HarnessCollection : ICollectionFixture<Harness> { }
