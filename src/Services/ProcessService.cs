/*
 * Starts a program with redirected standard streams and raises one event per line of output or
 * error, then an exit event with the code. The process is held in a field only while RunAsync
 * awaits it, and that field is how WriteInput and Kill reach it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;

namespace DorvoVo.Services;

/// <summary>
/// Runs one program at a time with its standard streams redirected, line by line.
/// </summary>
public class ProcessService : IProcessService
{
    private Process? _process;

    public event Action<string>? OnOutputReceived;
    public event Action<string>? OnErrorReceived;
    public event Action<int>? OnProcessExited;

    public bool IsRunning => _process is { HasExited: false };

    public async Task<int> RunAsync(string fileName, IEnumerable<string> arguments, string workingDirectory)
    {
        var startInfo = new ProcessStartInfo(fileName)
        {
            WorkingDirectory = workingDirectory,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // ArgumentList passes each argument as it is, so paths with spaces need no quoting.
        foreach (var argument in arguments) startInfo.ArgumentList.Add(argument);

        using var process = new Process { StartInfo = startInfo };
        process.OutputDataReceived += (_, e) => { if (e.Data != null) OnOutputReceived?.Invoke(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) OnErrorReceived?.Invoke(e.Data); };
        process.Start();
        // Set only after Start succeeds; a failed start throws out of RunAsync before this.
        _process = process;
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // The line handlers run on thread-pool threads. WaitForExitAsync also waits for the
        // redirected streams to end, so every line is raised before the exit event.
        await process.WaitForExitAsync();
        _process = null;
        OnProcessExited?.Invoke(process.ExitCode);
        return process.ExitCode;
    }

    public void WriteInput(string text)
    {
        if (!IsRunning) return;
        _process!.StandardInput.WriteLine(text);
        _process.StandardInput.Flush();
    }

    public void Kill()
    {
        if (IsRunning) _process!.Kill(entireProcessTree: true);
    }
}
