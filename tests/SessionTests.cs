using System.Net.WebSockets;
using System.Text.Json;
using System.Windows.Forms;
using PelreRio;
using Xunit;

namespace AiTechnicianClient.Tests;

[Collection("harness")]
public class SessionTests(Harness h)
{
    static Dictionary<string, string> Args(params string[] pairs)
    {
        var d = new Dictionary<string, string>();
        // Arguments are read as key, value pairs. An odd count throws on pairs[i + 1], and a
        // repeated key keeps its last value.
        for (int i = 0; i < pairs.Length; i += 2) d[pairs[i]] = pairs[i + 1];
        return d;
    }

    [Fact]
    public async Task TechnicianRunsCommandsAndReadsLogsThenClosingRemovesTheRunFolder()
    {
        var work = Path.Combine(ClientProgram.Root, "run");
        Directory.CreateDirectory(work);
        // This sets a private static field by reflection, so renaming the field breaks the test
        // only when it runs.
        typeof(ClientProgram).GetField("UserTemp", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!
            .SetValue(null, Path.GetTempPath());
        var form = h.OpenClient(work);
        using var tech = await Harness.Join(Harness.Session(form)!.Code);
        var logs = new List<string>();
        // The handler runs off the test thread, so every access to logs takes the lock.
        tech.OnMessage += m => { if (m.GetProperty("type").GetString() == "log") lock (logs) logs.Add(m.GetProperty("text").GetString()!); };

        // An unknown query comes back as answer text, while an unknown op below is thrown.
        Assert.Equal("unknown query nope", await tech.Command("windows", Args("query", "nope")));
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => tech.Command("fly", Args()));
        Assert.Equal("unknown op fly", error.Message);
        SendLog.Line("customer log line");
        Harness.Until(() => { lock (logs) return logs.Any(l => l.Contains("customer log line")); }, 15000, "logs");

        await tech.Send(new Dictionary<string, object> { ["type"] = "aiSay", ["text"] = "Hello from the assistant" });
        // The form's controls are read on the UI thread. Single() expects exactly one TextBox on
        // the form.
        Harness.Until(() => h.OnUi(() => form.Controls.OfType<TextBox>().Single().Text).Contains("Hello from the assistant"), 15000, "say");

        h.OnUi(() => { form.Close(); return 0; });
        // The run folder goes away after the close and not during it, so this polls.
        Harness.Until(() => !Directory.Exists(work), 15000);
    }

    [Fact]
    public async Task AfterTheRelayDropsTheCustomersSocketTheCallComesBack()
    {
        using var customer = await RemoteSession.StartCustomer();
        customer.OnMessage += m =>
        {
            if (m.GetProperty("type").GetString() == "command")
                customer.Send(new Dictionary<string, object> { ["type"] = "result", ["id"] = m.GetProperty("id").GetString()!, ["output"] = "back" });
        };
        using var tech = await Harness.Join(customer.Code);
        var states = new List<bool>();
        // This subscribes after Join, so only changes caused by the second socket are recorded.
        customer.OnlineChanged += up => { lock (states) states.Add(up); };

        // A newer socket of the same role takes the line from the customer's.
        using (var other = new ClientWebSocket())
        {
            other.Options.SetRequestHeader("X-Session-Role", "client");
            other.Options.SetRequestHeader("X-Session-Token", customer.ClientToken!);
            await other.ConnectAsync(new Uri(RemoteSession.BaseUrl.Replace("http://", "ws://") + "/session/" + customer.Code + "/ws"), CancellationToken.None);
            // The customer first goes offline when displaced, then comes back online.
            Harness.Until(() => { lock (states) return states.SequenceEqual(new[] { false, true }); });
        }
        // A command sent after the reconnect must still reach the customer and be answered.
        Assert.Equal("back", await tech.Command("env", Args(), 10000));
    }

    [Fact]
    public async Task JudgeTellsWhetherTheLastCommandWasDeliveredAndAnswered()
    {
        // There is no using here because the customer is disposed partway through to drop its
        // side.
        var customer = await RemoteSession.StartCustomer();
        var seen = new List<string>();
        customer.OnMessage += m =>
        {
            if (m.GetProperty("type").GetString() != "command") return;
            var id = m.GetProperty("id").GetString()!;
            lock (seen) seen.Add(id);
            // Only "answer" gets a result. "hold" is received but never answered.
            if (m.GetProperty("op").GetString() == "answer")
                customer.Send(new Dictionary<string, object> { ["type"] = "result", ["id"] = id, ["output"] = "ok" });
        };
        using var tech = await Harness.Join(customer.Code);

        Assert.Equal("ok", await tech.Command("answer", Args(), 10000));
        Assert.Equal("answered", (await tech.Judge(5000))?.GetProperty("outcome").GetString());
        await Assert.ThrowsAsync<TimeoutException>(() => tech.Command("hold", Args(), 500));
        // A command that timed out after reaching the customer is judged delivered.
        Assert.Equal("delivered", (await tech.Judge(5000))?.GetProperty("outcome").GetString());

        customer.Dispose();
        await Assert.ThrowsAsync<TimeoutException>(() => tech.Command("answer", Args(), 300));
        // Once the customer is gone, the command never arrives.
        Assert.Equal("not delivered", (await tech.Judge(5000))?.GetProperty("outcome").GetString());
    }

    [Fact]
    public async Task TheCallEndsForTheCustomerWhenTheTechnicianStaysAway()
    {
        using var customer = await RemoteSession.StartCustomer();
        string? ended = null;
        customer.OnMessage += m => { if (m.GetProperty("type").GetString() == "ended") ended = m.GetProperty("reason").GetString(); };
        var tech = await Harness.Join(customer.Code);
        // The technician leaves right after joining.
        tech.Dispose();
        Harness.Until(() => ended != null, 15000);
        Assert.Equal("the technician left the call", ended);
        // After the call ends, its code is no longer active.
        var gone = await Assert.ThrowsAsync<InvalidOperationException>(() => Harness.Join(customer.Code));
        Assert.StartsWith("That code is not active", gone.Message);
    }

    [Fact]
    public async Task JoinAndWatchRefusalsGiveTheirMessages()
    {
        using var customer = await RemoteSession.StartCustomer();
        var wrong = await Assert.ThrowsAsync<InvalidOperationException>(() => Harness.Join(customer.Code, "wrong"));
        Assert.Equal("wrong passcode", wrong.Message);
        var unknown = await Assert.ThrowsAsync<InvalidOperationException>(() => Harness.Join("zzzzzz"));
        Assert.StartsWith("That code is not active", unknown.Message);
        using var tech = await Harness.Join(customer.Code);
        // A second join while a technician holds the call gets the same refusal as an unknown
        // code.
        var taken = await Assert.ThrowsAsync<InvalidOperationException>(() => Harness.Join(customer.Code));
        Assert.StartsWith("That code is not active", taken.Message);

        var none = await Assert.ThrowsAsync<InvalidOperationException>(() => RemoteSession.Watch("zzzzzz", null, Harness.Passcode, null));
        Assert.StartsWith("No live call with that code", none.Message);
        var notYet = await Assert.ThrowsAsync<InvalidOperationException>(() => RemoteSession.Watch(customer.Code!, null, Harness.Passcode, null));
        // Watching is refused until the customer shares the screen.
        Assert.StartsWith("The customer is not sharing the screen yet", notYet.Message);
    }

    [Fact]
    public async Task ReportsBenchAndUnitsAreStoredAndCounted()
    {
        using var before = JsonDocument.Parse(await RemoteSession.Stats(null, Harness.Passcode));
        int Count(JsonDocument d, string name) => d.RootElement.GetProperty(name).GetInt32();
        await RemoteSession.Report(null, Harness.Passcode, "{\"case\":1}");
        await RemoteSession.Bench(Harness.Passcode, "{\"ms\":5}");
        await RemoteSession.Units(Harness.Passcode, "{\"units\":[]}");
        using var after = JsonDocument.Parse(await RemoteSession.Stats(null, Harness.Passcode));
        foreach (var name in new[] { "reports", "bench", "units" })
            Assert.Equal(Count(before, name) + 1, Count(after, name));
        await Assert.ThrowsAsync<InvalidOperationException>(() => RemoteSession.Stats(null, "wrong"));
    }

    [Fact]
    public void CleanupSkipsAnyFolderButTheRunFolder()
    {
        var other = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "not-the-run-folder")).FullName;
        ClientProgram.Cleanup(other, "AiTechnicianClient.exe");
        // This gives any cleanup time to act before checking that the other folder still exists.
        Thread.Sleep(3000);
        Assert.True(Directory.Exists(other));
    }
}
