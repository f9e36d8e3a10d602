/*
 * Runs one of two allowed SCEWIN batch files through cmd.exe in a given directory and returns its
 * exit code with captured output. Export is limited to two minutes, and on cancellation or timeout
 * the whole process tree is killed.
 */
using System.Diagnostics;

namespace Obderel.Core.Tweaks.Firmware;

/// <summary>Concrete approved runner: direct cmd.exe batch execution, no shell command composition.</summary>
public sealed class CmdScewinCommandRunner : IScewinCommandRunner
{
    public async Task<(int ExitCode, string Output)> RunAsync(string directory, string batchFile, CancellationToken ct)
    {
        // Any other name throws before a process is started.
        if (batchFile is not ("Export.bat" or "Import-checked.bat")) throw new ArgumentOutOfRangeException(nameof(batchFile));
        var info = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "cmd.exe"))
        {
            WorkingDirectory = directory, UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true
        };
        // When this variable is set, cmd does not search the working directory for bare executable
        // names, which the batch file may rely on.
        info.Environment.Remove("NoDefaultCurrentDirectoryInExePath");
        // /d skips AutoRun commands and /c exits after the batch runs.
        info.ArgumentList.Add("/d"); info.ArgumentList.Add("/c"); info.ArgumentList.Add(".\\" + batchFile);
        using var process = Process.Start(info) ?? throw new InvalidOperationException("Could not start SCEWIN command.");
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Import gets no timeout of its own and stops only when the caller cancels.
        if (batchFile == "Export.bat") timeout.CancelAfter(TimeSpan.FromMinutes(2));
        try
        {
            // Both streams are drained before waiting so that a full pipe cannot stall the child.
            var stdout = process.StandardOutput.ReadToEndAsync(timeout.Token);
            var stderr = process.StandardError.ReadToEndAsync(timeout.Token);
            await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
            var code = process.ExitCode;
            // Stderr text is appended after stdout, not interleaved.
            return (code, await stdout.ConfigureAwait(false) + await stderr.ConfigureAwait(false));
        }
        catch (OperationCanceledException)
        {
            // Kill can throw if the process has already exited, and that is ignored so the
            // cancellation is still rethrown.
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            throw;
        }
    }
}
