using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.LogicalTree;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Avalonia.Rendering;
using AvaloniaEdit;
using DorvoVo.Services;
using DorvoVo.ViewModels;
using DorvoVo.Views;
using Xunit;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(DorvoVo.Tests.TestAppBuilder))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DorvoVo.Tests;

public class TestAppBuilder
{
    /// <summary>
    /// The desktop lifetime the dialogs and the clipboard find the main window through; each
    /// session sets its window as the main one.
    /// </summary>
    public static readonly ClassicDesktopStyleApplicationLifetime Lifetime = new();

    public static AppBuilder BuildAvaloniaApp()
    {
        // The window App makes at start reads its settings here, not in the user's folder.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "dorvovo-test-config"));
        return AppBuilder.Configure<App>()
            .UseSkia()
            .WithInterFont()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
            // The headless session offers no lifetime of its own and the property is closed once
            // set up, so the field behind it is set before App finishes its setup.
            .AfterSetup(builder =>
            {
                typeof(Application).GetField("_applicationLifetime", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(builder.Instance, Lifetime);
                // Menus and drags as on a desktop: popups in windows of their own, outside the main
                // window's visual tree, and drags that the pointer carries to the drop.
                new HarmonyLib.Harmony("DorvoVo.Tests").Patch(HeadlessWindow.GetMethod("CreatePopup"), prefix: new HarmonyLib.HarmonyMethod(typeof(TestAppBuilder).GetMethod(nameof(CreatePopup))));
                var locator = typeof(AvaloniaLocator).GetProperty("CurrentMutable", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null);
                ((Dictionary<Type, Func<object>>)typeof(AvaloniaLocator).GetField("_registry", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(locator)!)[typeof(IPlatformDragSource)] =
                    () => Activator.CreateInstance(typeof(Window).Assembly.GetType("Avalonia.Platform.InProcessDragSource")!, true)!;
            });
    }

    private static readonly Type HeadlessWindow = typeof(AvaloniaHeadlessPlatform).Assembly.GetType("Avalonia.Headless.HeadlessWindowImpl")!;

    public static bool CreatePopup(ref IPopupImpl __result)
    {
        __result = (IPopupImpl)Activator.CreateInstance(HeadlessWindow, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new object[] { true, PixelFormat.Bgra8888 }, null)!;
        return false;
    }
}

/// <summary>
/// Answers the program's dialogs from queues the test fills, and records what was asked.
/// </summary>
public class ScriptedDialogs : IDialogService
{
    public Queue<string?> Inputs { get; } = new();
    public Queue<bool> Confirmations { get; } = new();
    public Func<List<JavaFieldInfo>, List<JavaFieldInfo>?> FieldChoice { get; set; } = fields => fields;
    public List<string> Asked { get; } = new();
    public List<string> InputDefaults { get; } = new();

    public Task<bool> ShowConfirmationDialogAsync(string title, string message, string confirmText = "Aceptar", string cancelText = "Cancelar")
    {
        Asked.Add(title);
        return Task.FromResult(Confirmations.Count > 0 && Confirmations.Dequeue());
    }

    public Task ShowMessageDialogAsync(string title, string message)
    {
        Asked.Add(title);
        return Task.CompletedTask;
    }

    public Task<string?> ShowInputDialogAsync(string title, string defaultValue = "")
    {
        Asked.Add(title);
        InputDefaults.Add(defaultValue);
        return Task.FromResult(Inputs.Count > 0 ? Inputs.Dequeue() : null);
    }

    public Task ShowAboutDialogAsync() => Task.CompletedTask;

    public Task<List<JavaFieldInfo>?> ShowFieldSelectionDialogAsync(string title, string instruction, List<JavaFieldInfo> fields)
    {
        Asked.Add(title);
        return Task.FromResult(FieldChoice(fields));
    }

    public Task ShowSnippetsHelpDialogAsync() => Task.CompletedTask;
}

/// <summary>
/// A project folder and a settings file of its own, and the program's window started on them as
/// App does.
/// </summary>
public sealed class Session : IDisposable
{
    public Session(string settingsJson, IDialogService? dialogs, params (string Name, string Text)[] files)
    {
        Root = Path.Combine(Path.GetTempPath(), "dorvovo-test-" + Guid.NewGuid().ToString("N")[..8]);
        Project = Path.Combine(Root, "proj");
        Directory.CreateDirectory(Project);
        foreach (var (name, text) in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Project, name))!);
            File.WriteAllText(Path.Combine(Project, name), text);
        }
        SettingsPath = Path.Combine(Root, "settings.json");
        File.WriteAllText(SettingsPath, settingsJson.Replace("{PROJECT}", Project));
        Dialogs = dialogs ?? new ScriptedDialogs();
        Window = App.CreateMainWindow(new SettingsService(SettingsPath), Dialogs);
        TestAppBuilder.Lifetime.MainWindow = Window;
        Window.Show();
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// The program started on a project of these files, with the first one open.
    /// </summary>
    public static async Task<Session> Open(string extraSettings, IDialogService? dialogs, params (string Name, string Text)[] files)
    {
        var session = new Session($"{{\"LastOpenedFolder\": \"{{PROJECT}}\", \"LastOpenedFile\": \"{{PROJECT}}/{files[0].Name}\"{extraSettings}}}", dialogs, files);
        await Until(() => session.Vm.SelectedDocument != null);
        return session;
    }

    public string Root { get; }
    public string Project { get; }
    public string SettingsPath { get; }
    public IDialogService Dialogs { get; }
    public ScriptedDialogs Scripted => (ScriptedDialogs)Dialogs;
    public MainWindow Window { get; }
    public MainViewModel Vm => (MainViewModel)Window.DataContext!;

    public string PathOf(string name) => Path.Combine(Project, name);

    public T Find<T>(Func<T, bool>? where = null) where T : Visual =>
        Window.GetVisualDescendants().OfType<T>().First(c => where == null || where(c));

    public T Named<T>(string name) where T : Control => Window.FindControl<T>(name)!;

    /// <summary>
    /// The editor showing the selected document, laid out.
    /// </summary>
    public TextEditor Editor()
    {
        Pump();
        return Find<TextEditor>(e => e.DataContext == Vm.SelectedDocument);
    }

    public static void Click(Control control) => control.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// Presses and releases the left mouse button over the control.
    /// </summary>
    public void Tap(Control control, RawInputModifiers modifiers = RawInputModifiers.None)
    {
        // Two taps closer than the double-click time would be one double click.
        System.Threading.Thread.Sleep(Math.Max(0, 600 - (int)_sinceTap.ElapsedMilliseconds));
        _sinceTap.Restart();
        Pump();
        // Above the middle, clear of a scroll bar laid over the bottom of a list.
        var point = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 4), Window)!.Value;
        Window.MouseDown(point, MouseButton.Left, modifiers);
        Window.MouseUp(point, MouseButton.Left, modifiers);
        Pump();
    }

    private readonly Stopwatch _sinceTap = Stopwatch.StartNew();

    public void Keys(Key key, RawInputModifiers modifiers = RawInputModifiers.None)
    {
        Window.KeyPress(key, modifiers, PhysicalKey.None, null);
        Pump();
    }

    /// <summary>
    /// Right-clicks the control, opening its context menu, and returns the item with that header.
    /// </summary>
    public MenuItem MenuItem(Control owner, string header)
    {
        var point = owner.TranslatePoint(new Point(owner.Bounds.Width / 2, owner.Bounds.Height / 4), Window)!.Value;
        Window.MouseDown(point, MouseButton.Right);
        Window.MouseUp(point, MouseButton.Right);
        Pump();
        if (!owner.ContextMenu!.IsOpen) owner.ContextMenu.Open(owner);
        Pump();
        return owner.ContextMenu.GetLogicalDescendants().OfType<MenuItem>().First(m => m.Header as string == header);
    }

    /// <summary>
    /// Opens the control's context menu and clicks the item in the menu's own popup.
    /// </summary>
    public void Choose(Control owner, string header)
    {
        var item = MenuItem(owner, header);
        var popup = (TopLevel)item.GetVisualRoot()!;
        var point = item.TranslatePoint(new Point(item.Bounds.Width / 2, item.Bounds.Height / 2), popup)!.Value;
        popup.MouseDown(point, MouseButton.Left);
        popup.MouseUp(point, MouseButton.Left);
        Pump();
    }

    public void Pump()
    {
        Dispatcher.UIThread.RunJobs();
        AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        Dispatcher.UIThread.RunJobs();
    }

    public static async Task Until(Func<bool> condition, int timeoutMs = 30000)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            if (clock.ElapsedMilliseconds > timeoutMs) throw new TimeoutException("La condición no se cumplió a tiempo");
            await Task.Delay(20);
        }
    }

    public void Dispose()
    {
        Window.Close();
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
