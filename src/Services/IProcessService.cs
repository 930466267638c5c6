using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DorvoVo.Services;

public interface IProcessService
{
    event Action<string> OnOutputReceived;
    event Action<string> OnErrorReceived;
    event Action<int> OnProcessExited;

    bool IsRunning { get; }

    /// <summary>
    /// Starts the program and completes with its exit code once it has ended and all its output
    /// has been read.
    /// </summary>
    Task<int> RunAsync(string fileName, IEnumerable<string> arguments, string workingDirectory);

    void WriteInput(string text);
    void Kill();
}
