/*
 * Backs a terminal panel that shows process output and forwards user input to the process. Output,
 * error and exit events from the process service can arrive on any thread, so they only add text
 * chunks to a concurrent queue. A 40 ms dispatcher timer then drains the queue on the UI thread
 * into a StringBuilder and publishes the text as OutputText. Error lines go through the diagnostic
 * service for display, and in compiler mode they can also raise CompilerErrorReceived with a
 * parsed error. The timer runs only while chunks are waiting.
 */
using System;
using System.Text;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorvoVo.Services;

namespace DorvoVo.ViewModels;

public partial class ConsoleViewModel : ViewModelBase
{
    /// <summary>
    /// Once the buffer grows past this size, it is cut back to about half.
    /// </summary>
    private const int MaxBufferCharacters = 250_000;

    private readonly DispatcherTimer _flushTimer;
    private readonly IProcessService _processService;
    private readonly IJavaDiagnosticService _diagnosticService;

    #region Propiedades Observables

    [ObservableProperty]
    private string _outputText = string.Empty;

    [ObservableProperty]
    private string _inputText = string.Empty;

    [ObservableProperty]
    private bool _isCompilerMode = false;

    [ObservableProperty]
    private string _title = "Terminal";

    [ObservableProperty]
    private bool _isActive;

    #endregion

    public event Action<JavaCompilerError> CompilerErrorReceived;

    public IProcessService ProcessService => _processService;

    public ConsoleViewModel(IProcessService processService, IJavaDiagnosticService diagnosticService)
    {
        _processService = processService;
        _diagnosticService = diagnosticService;
        _flushTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(40) };
        _flushTimer.Tick += FlushTimer_Tick;

        // Output lines come in without a line break, so one is added here.
        _processService.OnOutputReceived += (text) => EnqueueOutput(text + "\n");

        _processService.OnErrorReceived += (text) =>
        {
            // Lógica de Diagnóstico de Errores de Compilación Java
            if (IsCompilerMode)
            {
                // A null result means the line is not a recognised compiler error, so no event is
                // raised for it.
                JavaCompilerError parsedError = _diagnosticService.ParseCompilerError(text);
                if (parsedError != null)
                {
                    CompilerErrorReceived?.Invoke(parsedError);
                }
            }

            // Formatear el mensaje de error con sugerencias
            string formattedOutput = _diagnosticService.FormatErrorOutput(text, IsCompilerMode);
            EnqueueOutput(formattedOutput + "\n");
        };

        _processService.OnProcessExited += (exitCode) =>
        {
            string msg;
            if (exitCode == 0)
            {
                msg = IsCompilerMode
                    ? "\n✅ [Compilación exitosa] Archivo listo para ejecutar (F5).\n"
                    : "\n⏹\uFE0F [Proceso terminado con código 0]\n";
            }
            else
            {
                msg = $"\n❌ [Proceso terminado con errores (código {exitCode})]\n";
            }
            EnqueueOutput(msg);
            // Flushing right away shows the exit message now, instead of waiting up to one timer
            // tick.
            Dispatcher.UIThread.Post(FlushPendingOutput);
        };
    }

    private void EnqueueOutput(string chunk)
    {
        _pendingChunks.Enqueue(chunk);
        // This first check runs on the calling thread. The check is repeated inside the posted
        // callback, so only the UI thread starts the timer, and several posts made before it
        // starts do no harm.
        if (!_flushTimer.IsEnabled)
        {
            Dispatcher.UIThread.Post(() =>
            {
                if (!_flushTimer.IsEnabled)
                {
                    _flushTimer.Start();
                }
            });
        }
    }

    private void FlushTimer_Tick(object sender, EventArgs e)
    {
        FlushPendingOutput();
    }

    public void FlushPendingOutput()
    {
        // With nothing queued, the timer is stopped so it does not keep ticking while idle.
        if (_pendingChunks.IsEmpty)
        {
            if (_flushTimer.IsEnabled)
            {
                _flushTimer.Stop();
            }
            return;
        }
        bool hasChanges = false;
        while (_pendingChunks.TryDequeue(out string chunk))
        {
            _buffer.Append(chunk);
            hasChanges = true;
        }
        if (hasChanges)
        {
            if (_buffer.Length > MaxBufferCharacters)
            {
                // For example, a buffer of 260,000 characters loses 260,000 − 125,000 = 135,000
                // characters from the start. That leaves 125,000 characters plus the truncation
                // notice.
                int removeCount = _buffer.Length - (MaxBufferCharacters / 2);
                _buffer.Remove(0, removeCount);
                _buffer.Insert(0, "[... Salida anterior truncada para mantener fluidez ...]\n");
            }
            OutputText = _buffer.ToString();
        }
        // Chunks added while the queue was being drained keep the timer running.
        if (_pendingChunks.IsEmpty && _flushTimer.IsEnabled)
        {
            _flushTimer.Stop();
        }
    }

    public void AppendOutput(string text)
    {
        EnqueueOutput(text);
        // This flushes at once rather than waiting for the timer.
        FlushPendingOutput();
    }
    public void Clear()
    {
        // Pending chunks are discarded so that output queued before the clear cannot come back
        // afterwards.
        while (_pendingChunks.TryDequeue(out _))
        { }
        if (_flushTimer.IsEnabled)
        {
            _flushTimer.Stop();
        }
        _buffer.Clear();
        OutputText = string.Empty;
    }

    [RelayCommand]
    private void SendInput()
    {
        if (string.IsNullOrEmpty(InputText)) return;
        _processService.WriteInput(InputText);
        AppendOutput("> " + InputText + "\n");
        InputText = string.Empty;
    }

    [RelayCommand]
    private void ClearConsole()
    {
        Clear();
    }

    partial void OnOutputTextChanged(string value)
    {
        // If OutputText is set from outside the flush, the buffer is rebuilt from it. Otherwise
        // later flushes would overwrite that value.
        if (_buffer.ToString() != value)
        {
            _buffer.Clear();
            _buffer.Append(value);
        }
    }
    private readonly StringBuilder _buffer = new();
    private readonly System.Collections.Concurrent.ConcurrentQueue<string> _pendingChunks = new();
}
