// The technician's part of a call, through RemoteSession's own calls. The relay is AITECH_RELAY,
// the passcode AITECH_PASSCODE.
//   Technician CODE OP [name=value ...]   join the code, run one command, print the answer and the logs
//   Technician watch CODE | report JSON | stats | bench JSON | units JSON
using System.Text.Json;

namespace PelreRio;

static class Technician
{
    static async Task<int> Main(string[] args)
    {
        string passcode = Environment.GetEnvironmentVariable("AITECH_PASSCODE") ?? "technician";
        string email = "technician@example.com";
        if (args.Length == 0) { Console.Error.WriteLine("usage: Technician CODE OP [name=value ...] | watch CODE | report JSON | stats | bench JSON | units JSON"); return 2; }
        try
        {
            switch (args[0])
            {
                case "watch":
                    var (room, host) = await RemoteSession.Watch(args[1], email, passcode, "example");
                    Console.WriteLine("rd " + room + " host " + host);
                    return 0;
                case "report": Console.WriteLine(await RemoteSession.Report(email, passcode, args[1])); return 0;
                case "stats": Console.WriteLine(await RemoteSession.Stats(email, passcode)); return 0;
                case "bench": Console.WriteLine(await RemoteSession.Bench(passcode, args[1])); return 0;
                case "units": Console.WriteLine(await RemoteSession.Units(passcode, args[1])); return 0;
            }
            using var s = await RemoteSession.JoinTechnician(args[0], email, passcode, "example");
            s.OnMessage += m =>
            {
                if (m.GetProperty("type").GetString() == "log") Console.WriteLine("log: " + m.GetProperty("text").GetString().Replace("\n", "\nlog: "));
            };
            var commandArgs = args.Skip(2).Select(a => a.Split(new[] { '=' }, 2)).ToDictionary(a => a[0], a => a.Length > 1 ? a[1] : "");
            try { Console.WriteLine(await s.Command(args[1], commandArgs, 180000)); }
            catch (TimeoutException)
            {
                var verdict = await s.Judge(10000);
                Console.WriteLine("no answer; judged: " + (verdict?.GetProperty("outcome").GetString() ?? "unknown"));
            }
            // The log lines that follow the answer.
            await Task.Delay(1500);
            return 0;
        }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException)
        {
            Console.WriteLine("error: " + ex.Message);
            return 1;
        }
    }
}
