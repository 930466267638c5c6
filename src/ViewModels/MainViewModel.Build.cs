using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorvoVo.Services;

namespace DorvoVo.ViewModels;

/// <summary>
/// The "🤖 Nanobots" entry of the terminal strip, which shows the dashboard.
/// </summary>
public partial class NanobotsTabViewModel : ViewModelBase
{
    public string Title => "🤖 Nanobots";

    [ObservableProperty]
    private bool _isActive;
}

public partial class MainViewModel
{
    private static readonly Regex PackageRegex = new(@"^\s*package\s+([\w.]+)\s*;", RegexOptions.Multiline | RegexOptions.Compiled);
    private int _terminalCount;

    public event Action<JavaCompilerError>? CompilerErrorNavigationRequested;

    /// <summary>
    /// The terminals, then the Nanobots tab.
    /// </summary>
    public ObservableCollection<object> TerminalTabs { get; } = new();
    public NanobotsTabViewModel NanobotsTab { get; } = new();

    [ObservableProperty]
    private ConsoleViewModel _activeTerminal = null!;

    [ObservableProperty]
    private bool _isTerminalDashboardActive;

    /// <summary>
    /// The errors of the last build, in javac's order.
    /// </summary>
    public List<JavaCompilerError> LastCompileErrors { get; } = new();

    partial void OnActiveTerminalChanged(ConsoleViewModel value) => UpdateTerminalTabs();
    partial void OnIsTerminalDashboardActiveChanged(bool value) => UpdateTerminalTabs();

    private void UpdateTerminalTabs()
    {
        foreach (var terminal in TerminalTabs.OfType<ConsoleViewModel>())
            terminal.IsActive = !IsTerminalDashboardActive && terminal == ActiveTerminal;
        NanobotsTab.IsActive = IsTerminalDashboardActive;
    }

    [RelayCommand]
    public void NewTerminal()
    {
        var terminal = new ConsoleViewModel(new ProcessService(), _diagnosticService) { Title = $"Terminal {++_terminalCount}" };
        terminal.CompilerErrorReceived += error => Dispatcher.UIThread.Post(() => OnCompilerError(error));
        TerminalTabs.Insert(TerminalTabs.IndexOf(NanobotsTab), terminal);
        ActiveTerminal = terminal;
        IsTerminalDashboardActive = false;
    }

    public void SelectTerminalTab(object tab)
    {
        if (tab is ConsoleViewModel terminal) ActiveTerminal = terminal;
        IsTerminalDashboardActive = tab is NanobotsTabViewModel;
    }

    /// <summary>
    /// Stops the terminal's program and removes it; the last terminal stays.
    /// </summary>
    public void CloseTerminal(ConsoleViewModel terminal)
    {
        var terminals = TerminalTabs.OfType<ConsoleViewModel>().ToList();
        if (terminals.Count <= 1) return;
        terminal.ProcessService.Kill();
        TerminalTabs.Remove(terminal);
        if (ActiveTerminal == terminal) ActiveTerminal = TerminalTabs.OfType<ConsoleViewModel>().First();
    }

    private void OnCompilerError(JavaCompilerError error)
    {
        LastCompileErrors.Add(error);
        Documents.FirstOrDefault(d => SamePath(d.FilePath, error.FilePath))?.AddError(error.LineNumber, error.Message);
    }

    private string JdkTool(string name) =>
        string.IsNullOrWhiteSpace(Settings.PreferredJdkPath) ? name : Path.Combine(Settings.PreferredJdkPath, "bin", name);

    /// <summary>
    /// The project folder when the file is in it, else the file's own folder.
    /// </summary>
    private string ProjectRootFor(string filePath) =>
        !string.IsNullOrEmpty(Explorer.RootPath) && IsUnder(filePath, Explorer.RootPath) ? Explorer.RootPath : Path.GetDirectoryName(filePath)!;

    /// <summary>
    /// The .java files of the project, or only those beside the file when it is outside the project.
    /// </summary>
    private string[] JavaSources(string root) =>
        Directory.GetFiles(root, "*.java", SamePath(root, Explorer.RootPath) ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);

    /// <summary>
    /// The compiled classes (when asked) and the jars under the project's lib/.
    /// </summary>
    private static string ClassPath(string root, bool withClasses)
    {
        var lib = Path.Combine(root, "lib");
        var entries = Directory.Exists(lib) ? Directory.GetFiles(lib, "*.jar").ToList() : new List<string>();
        if (withClasses) entries.Insert(0, Path.Combine(root, "bin"));
        return string.Join(Path.PathSeparator, entries);
    }

    /// <summary>
    /// Shows the active terminal, cleared, in compiler or program mode, starting with the header.
    /// </summary>
    private ConsoleViewModel ShowClearedTerminal(bool compilerMode, string header)
    {
        var terminal = ActiveTerminal;
        IsTerminalDashboardActive = false;
        terminal.Clear();
        terminal.IsCompilerMode = compilerMode;
        terminal.AppendOutput(header + "\n");
        return terminal;
    }

    [RelayCommand]
    private Task Build() => BuildAsync();

    /// <summary>
    /// Saves, then compiles the project's .java files into bin/ in the active terminal. On errors
    /// they mark the open documents and the first one is opened and jumped to.
    /// </summary>
    public async Task<bool> BuildAsync()
    {
        var doc = SelectedDocument;
        if (doc == null)
        {
            StatusMessage = "No hay ningún documento abierto para compilar";
            return false;
        }
        if (!await SaveDocumentAsync(doc))
        {
            StatusMessage = "Compilación cancelada: el archivo no se guardó";
            return false;
        }
        foreach (var dirty in Documents.Where(d => d.IsDirty && !string.IsNullOrEmpty(d.FilePath)).ToList())
            await SaveDocumentAsync(dirty);

        var root = ProjectRootFor(doc.FilePath!);
        var sources = JavaSources(root);
        foreach (var d in Documents) d.ClearErrors();
        LastCompileErrors.Clear();

        var terminal = ShowClearedTerminal(true, $"🔨 Compilando {sources.Length} archivo(s) de {root}...");
        StatusMessage = $"🔨 Compilando {doc.FileName}...";

        var args = new List<string> { "-encoding", "UTF-8", "-d", Path.Combine(root, "bin") };
        var classPath = ClassPath(root, false);
        if (classPath.Length > 0) args.AddRange(new[] { "-cp", classPath });
        args.AddRange(sources);

        int exitCode;
        try
        {
            exitCode = await terminal.ProcessService.RunAsync(JdkTool("javac"), args, root);
        }
        catch (Exception ex)
        {
            terminal.AppendOutput($"❌ No se pudo ejecutar javac: {ex.Message}\n");
            StatusMessage = "No se encontró el JDK: instala uno o indica su ruta en PreferredJdkPath";
            return false;
        }
        // Lets the error lines posted from the compiler's output reach the documents first.
        await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);

        if (exitCode == 0)
        {
            doc.IsCompiled = true;
            StatusMessage = $"✅ Compilación exitosa: {doc.FileName}";
            return true;
        }
        StatusMessage = $"❌ Compilación con {LastCompileErrors.Count} error(es)";
        if (LastCompileErrors.Count > 0) await NavigateToProblemAsync(LastCompileErrors[0]);
        return false;
    }

    /// <summary>
    /// Opens the error's file, marks its errors and asks the window to jump to the line.
    /// </summary>
    public async Task NavigateToProblemAsync(JavaCompilerError error)
    {
        if (File.Exists(error.FilePath)) await OpenFileFromPathAsync(error.FilePath);
        var doc = Documents.FirstOrDefault(d => SamePath(d.FilePath, error.FilePath));
        if (doc == null) return;
        foreach (var e in LastCompileErrors.Where(e => SamePath(e.FilePath, doc.FilePath))) doc.AddError(e.LineNumber, e.Message);
        // A document shown anew restores this position, so the jump also holds for it.
        doc.CurrentLine = error.LineNumber;
        doc.CurrentColumn = 1;
        doc.VerticalOffset = 0;
        SelectedDocument = doc;
        CompilerErrorNavigationRequested?.Invoke(error);
    }

    [RelayCommand]
    private Task Run() => RunAsync();

    /// <summary>
    /// Builds, then runs the current file's class on a cleared console of the active terminal.
    /// </summary>
    public async Task RunAsync()
    {
        var doc = SelectedDocument;
        if (doc == null)
        {
            StatusMessage = "No hay ningún documento abierto para ejecutar";
            return;
        }
        if (!await BuildAsync()) return;
        await StartProgramAsync(doc);
    }

    private async Task StartProgramAsync(DocumentViewModel doc)
    {
        var root = ProjectRootFor(doc.FilePath!);
        var className = Path.GetFileNameWithoutExtension(doc.FilePath!);
        var package = PackageRegex.Match(doc.Document.Text);
        if (package.Success) className = package.Groups[1].Value + "." + className;

        var terminal = ShowClearedTerminal(false, $"▶ Ejecutando {className}...");
        StatusMessage = $"▶ Ejecutando {className}";
        try
        {
            int exitCode = await terminal.ProcessService.RunAsync(JdkTool("java"), new[] { "-Dfile.encoding=UTF-8", "-cp", ClassPath(root, true), className }, root);
            StatusMessage = $"⏹ {className} terminó con código {exitCode}";
        }
        catch (Exception ex)
        {
            terminal.AppendOutput($"❌ No se pudo ejecutar java: {ex.Message}\n");
            StatusMessage = "No se encontró el JDK: instala uno o indica su ruta en PreferredJdkPath";
        }
    }

    [RelayCommand]
    private void Stop()
    {
        var terminal = ActiveTerminal;
        if (!terminal.ProcessService.IsRunning)
        {
            StatusMessage = "No hay ningún programa en ejecución";
            return;
        }
        terminal.ProcessService.Kill();
        terminal.AppendOutput("\n⏹ Ejecución detenida por el usuario.\n");
        StatusMessage = "⏹ Ejecución detenida";
    }
}
