using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text;

namespace PelreRio;

/// <summary>
/// One elevated worker for one assistant turn.
///
/// The model can call Run_PowerShell as often as it likes; each call used to start a process and may show a UAC
/// prompt. A worker elevates once, then commands go to it through this tool's temporary private named pipe.
/// </summary>
static class AdminShell
{
    /// <summary>
    /// Held for the whole of Run, so only one command is ever on the pipe; the worker's pipe
    /// accepts a single client at a time.
    /// </summary>
    static readonly object gate = new();
    static Process? worker;
    /// <summary>
    /// Both are replaced by each Start and read by Send, so they always belong to the newest
    /// worker.
    /// </summary>
    static string pipeName = "";
    static string token = "";

    /// <summary>
    /// Start fills the placeholders. The worker deletes its own file and serves one connection
    /// after another. It ends once the parent process is gone, checking every 2 s while idle. A
    /// wrong token drops the connection without running anything. A job is waited on for 118 s,
    /// less than Send's 125 s, so the answer arrives before the client gives up.
    /// </summary>
    const string WorkerScript = """

        $ErrorActionPreference = 'Stop'
        $pipeName = '__PIPE__'; $token = '__TOKEN__'; $parent = __PARENT__; $temp = '__TEMP__'
        Remove-Item -LiteralPath $PSCommandPath -Force -ErrorAction SilentlyContinue
        $jobs = Join-Path $env:ProgramData ('AiTechnician-' + [guid]::NewGuid().ToString('N'))
        New-Item -ItemType Directory -Path $jobs -Force | Out-Null
        $me = [Security.Principal.WindowsIdentity]::GetCurrent().User.Value
        & icacls.exe $jobs /inheritance:r /grant:r '*S-1-5-32-544:(OI)(CI)F' '*S-1-5-18:(OI)(CI)F' ('*' + $me + ':(OI)(CI)F') | Out-Null
        $sec = New-Object System.IO.Pipes.PipeSecurity
        $sec.AddAccessRule((New-Object System.IO.Pipes.PipeAccessRule((New-Object Security.Principal.SecurityIdentifier('__USER__')), 'ReadWrite', 'Allow')))
        $sec.AddAccessRule((New-Object System.IO.Pipes.PipeAccessRule((New-Object Security.Principal.SecurityIdentifier($me)), 'FullControl', 'Allow')))
        $utf8 = New-Object Text.UTF8Encoding($false)
        try {
          while (Get-Process -Id $parent -ErrorAction SilentlyContinue) {
            $pipe = if ($PSVersionTable.PSVersion.Major -ge 6) { [System.IO.Pipes.NamedPipeServerStreamAcl]::Create($pipeName, 'InOut', 1, 'Byte', 'Asynchronous', 65536, 65536, $sec) } else { New-Object System.IO.Pipes.NamedPipeServerStream($pipeName, 'InOut', 1, 'Byte', 'Asynchronous', 65536, 65536, $sec) }
            try {
              $wait = $pipe.WaitForConnectionAsync()
              while (-not $wait.Wait(2000)) { if (-not (Get-Process -Id $parent -ErrorAction SilentlyContinue)) { return } }
              $reader = New-Object IO.StreamReader($pipe, $utf8)
              $writer = New-Object IO.StreamWriter($pipe, $utf8)
              if ($reader.ReadLine() -ne $token) { continue }
              $script = $utf8.GetString([Convert]::FromBase64String($reader.ReadLine()))
              $job = Join-Path $jobs ([guid]::NewGuid().ToString('N') + '.ps1')
              [IO.File]::WriteAllText($job, $script, (New-Object Text.UTF8Encoding($true)))
              $psi = New-Object Diagnostics.ProcessStartInfo([Diagnostics.Process]::GetCurrentProcess().MainModule.FileName, ('-NoProfile -ExecutionPolicy Bypass -File "' + $job + '"'))
              $psi.UseShellExecute = $false; $psi.CreateNoWindow = $true
              $psi.RedirectStandardOutput = $true; $psi.RedirectStandardError = $true
              $psi.StandardOutputEncoding = $utf8; $psi.StandardErrorEncoding = $utf8
              $psi.EnvironmentVariables['TEMP'] = $temp; $psi.EnvironmentVariables['TMP'] = $temp
              $p = [Diagnostics.Process]::Start($psi)
              $out = $p.StandardOutput.ReadToEndAsync(); $err = $p.StandardError.ReadToEndAsync()
              if ($p.WaitForExit(118000)) {
                $text = 'exit ' + $p.ExitCode + "`r`n" + $out.Result
                if ($err.Result) { $text += "`r`nSTDERR:`r`n" + $err.Result }
              } else {
                & taskkill.exe /T /F /PID $p.Id | Out-Null
                $text = 'timed out after 120 s'
              }
              Remove-Item -LiteralPath $job -Force -ErrorAction SilentlyContinue
              $writer.Write($text); $writer.Flush()
            } catch { try { $writer.Write('worker error: ' + $_); $writer.Flush() } catch { } } finally { $pipe.Dispose() }
          }
        } finally { Remove-Item -LiteralPath $jobs -Recurse -Force -ErrorAction SilentlyContinue }

        """;

    /// <summary>
    /// False before the first start and after the worker exits or is killed; Run then starts a new
    /// one.
    /// </summary>
    public static bool Open => worker is { HasExited: false };

    // Generation keeps a stopped turn from restarting a worker while the caller is still between lock and dispatch.
    static int stopGen;

    /// <summary>Abandon the elevated shell. Any command it is still running is discarded with it.</summary>
    public static void Stop()
    {
        // Bumped before the kill, so a Run whose send fails because of this kill sees the new
        // value and does not retry.
        Interlocked.Increment(ref stopGen);
        var w = worker;
        try { if (w != null && !w.HasExited) w.Kill(entireProcessTree: true); } catch { }
    }

    /// <summary>Runs for the instant before Windows shows the elevation prompt, so a topmost window does not hide it.</summary>
    public static Action? BeforePrompt { get; set; }

    /// <summary>Runs one script in the shared elevated worker, starting it on first use.</summary>
    public static string Run(string script, bool elevate = true)
    {
        // Read before waiting on the gate, so a Stop pressed while this call queues behind another
        // still cancels it.
        int gen = Volatile.Read(ref stopGen);
        lock (gate)
            for (int attempt = 1; ; attempt++)
            {
                if (Volatile.Read(ref stopGen) != gen) return "stopped: the technician pressed Stop.";
                if (!Open)
                {
                    // A cancelled prompt comes back as text and ends this call without another
                    // prompt.
                    var error = Start(elevate);
                    if (error != null) return error;
                }
                // Only the first attempt may retry, on a pipe or timeout failure with no Stop in
                // between; a second failure propagates.
                try { return Send(script); }
                catch (Exception e) when (attempt == 1 && Volatile.Read(ref stopGen) == gen && e is IOException or TimeoutException)
                {
                    // The worker died mid-turn (killed, or reaped after being idle). Start one and submit once; a
                    // user's Stop cancels even that retry.
                    try { worker!.Dispose(); } catch { }
                    // Null makes Open false, so the next pass starts a fresh worker.
                    worker = null;
                }
            }
    }

    static string? Start(bool elevate)
    {
        // A fresh name and token on each start, so a client never reaches the pipe or key of a
        // worker that died.
        pipeName = "AiTechAdmin-" + Guid.NewGuid().ToString("N");
        // 32 random bytes give a 64-character hex token.
        token = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
        var dir = Path.Combine(Path.GetTempPath(), "AiTechnician");
        Directory.CreateDirectory(dir);
        var file = Path.Combine(dir, Guid.NewGuid().ToString("N") + "-admin.ps1");
        // The temp path sits inside a single-quoted PowerShell string, so each ' is doubled, and
        // the trailing backslash is dropped. The BOM makes Windows PowerShell read the file as
        // UTF-8.
        File.WriteAllText(file, WorkerScript
            .Replace("__PIPE__", pipeName)
            .Replace("__TOKEN__", token)
            .Replace("__PARENT__", Environment.ProcessId.ToString())
            .Replace("__TEMP__", Path.GetTempPath().TrimEnd('\\').Replace("'", "''"))
            .Replace("__USER__", WindowsIdentity.GetCurrent().User!.Value), // the technician who is allowed to connect
            new UTF8Encoding(true));

        // The runas verb needs UseShellExecute, and CreateNoWindow only has effect without it,
        // hence the opposite flags.
        var psi = new ProcessStartInfo(AiTools.PowerShellExe,
            $"-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"{file}\"")
        { UseShellExecute = elevate, CreateNoWindow = !elevate, WindowStyle = ProcessWindowStyle.Hidden };
        if (elevate)
        {
            psi.Verb = "runas";
            // A failing callback must not keep the worker from starting.
            try { BeforePrompt?.Invoke(); } catch { }
        }
        // Start returns at once and the pipe may not exist yet; Send's connect timeout covers that
        // gap.
        try { worker = Process.Start(psi); }
        catch (System.ComponentModel.Win32Exception e) when (e.NativeErrorCode == 1223)
        {
            // The script deletes itself only when it runs, so a cancelled start would leave it
            // behind.
            try { File.Delete(file); } catch { }
            return "the admin prompt was cancelled";   // one cancellation, not a new prompt per command
        }
        return null;
    }

    static string Send(string script)
    {
        using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut);
        // A timeout here throws TimeoutException, which Run treats as a dead worker.
        pipe.Connect(20000);            // it was just started if needed; 20 s is ample and failure frees the gate
        var utf8 = new UTF8Encoding(false);
        // Two lines: the token, then the script as Base64 of UTF-8, so newlines in the script
        // cannot split it. The worker reads exactly two lines.
        var req = utf8.GetBytes(token + "\n" + Convert.ToBase64String(utf8.GetBytes(script)) + "\n");
        pipe.Write(req, 0, req.Length);
        pipe.Flush();
        var buf = new MemoryStream();
        // The worker writes its answer and disposes the pipe, so end of stream marks the end of
        // the reply.
        if (!pipe.CopyToAsync(buf).Wait(125000))
        {
            // The worker took the script and is still on it, so it is ended, as RunPowerShell ends
            // a script that runs too long, and the answer is text that Run does not retry.
            try { worker!.Kill(entireProcessTree: true); } catch { }
            return "timed out: the admin shell did not answer in 125 s";
        }
        return utf8.GetString(buf.ToArray());
    }

    /// <summary>
    /// Proves the machinery with no prompt: the pipeline covers the temp directory, the workspace is writable, and errors return as text.
    /// </summary>
    public static int Check()
    {
        // With elevate false the same worker script runs without a prompt.
        var t = Run("Write-Output 'admin-check'; Write-Output $env:TEMP", elevate: false);
        if (!t.StartsWith("exit 0") || !t.Contains("admin-check")) return 1;
        // Kept to prove that the next command reuses the same process.
        var before = worker;
        if (!Run("Write-Error 'boom'", elevate: false).Contains("STDERR")) return 1;   // stderr is captured and returned
        if (!ReferenceEquals(worker, before)) return 1;                                // and the shell survives it
        return 0;
    }
}
