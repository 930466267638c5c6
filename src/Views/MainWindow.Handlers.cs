using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using AvaloniaEdit;
using AvaloniaEdit.CodeCompletion;
using AvaloniaEdit.Editing;
using DorvoVo.ViewModels;
using DorvoVo.ViewModels.Explorer;

namespace DorvoVo.Views;

public partial class MainWindow : Window
{
    private MainViewModel? Vm => DataContext as MainViewModel;

    private void RunButton_Click(object? sender, RoutedEventArgs e) => Vm?.RunCommand.Execute(null);

    private void StopButton_Click(object? sender, RoutedEventArgs e) => Vm?.StopCommand.Execute(null);

    private void CompileButton_Click(object? sender, RoutedEventArgs e) => Vm?.BuildCommand.Execute(null);

    private void FormatCodeButton_Click(object? sender, RoutedEventArgs e) => Vm?.SelectedDocument?.FormatDocumentCommand.Execute(null);

    private void SaveButton_Click(object? sender, RoutedEventArgs e) => Vm?.SaveCommand.Execute(null);

    private void TabNewHeader_Click(object? sender, RoutedEventArgs e) => Vm?.NewDocument();

    private void CloseDocPanelButton_Click(object? sender, RoutedEventArgs e)
    {
        if (Vm != null) Vm.IsDocPanelVisible = false;
    }

    private void TerminalTabHeader_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is Control { DataContext: { } tab }) Vm?.SelectTerminalTab(tab);
    }

    private void TerminalTabCloseHeader_Click(object? sender, RoutedEventArgs e)
    {
        // Handled here so the click does not also reach the tab's own button and select it.
        e.Handled = true;
        if (sender is Control { DataContext: ConsoleViewModel terminal }) Vm?.CloseTerminal(terminal);
    }

    private void TerminalNewHeader_Click(object? sender, RoutedEventArgs e) => Vm?.NewTerminal();

    private void ReloadFileExplorer_Click(object? sender, RoutedEventArgs e) => Vm?.Explorer.Refresh();

    private void FileTree_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (Vm != null && sender is TreeView tree) Vm.Explorer.SelectedItem = tree.SelectedItem as FileSystemItemViewModel;
    }

    // ── Nanobots ──────────────────────────────────────────────────────────────

    private async void RepairButton_Click(object? sender, RoutedEventArgs e) { if (Vm != null) await Vm.RepairAsync(); }

    private async void ExplainButton_Click(object? sender, RoutedEventArgs e) { if (Vm != null) await Vm.ExplainAsync(); }

    private async void SuggestButton_Click(object? sender, RoutedEventArgs e) { if (Vm != null) await Vm.SuggestAsync(); }

    private async void DocumentButton_Click(object? sender, RoutedEventArgs e) { if (Vm != null) await Vm.DocumentAsync(); }

    private async void OptimizeButton_Click(object? sender, RoutedEventArgs e) { if (Vm != null) await Vm.OptimizeAsync(); }

    private async void ObjectiveButton_Click(object? sender, RoutedEventArgs e) { if (Vm != null) await Vm.ObjectiveAsync(); }

    private async void AutoPilotButton_Click(object? sender, RoutedEventArgs e) { if (Vm != null) await Vm.AutoPilotAsync(); }

    private async void ModelsManagerButton_Click(object? sender, RoutedEventArgs e) { if (Vm != null) await Vm.InstallModelAsync(); }

    private async void PrivacyButton_Click(object? sender, RoutedEventArgs e) { if (Vm != null) await Vm.ShowPrivacyAsync(); }

    private void DashboardAgentCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (Vm != null && sender is ComboBox { SelectedIndex: >= 0 } combo) Vm.SelectedAgentIndex = combo.SelectedIndex;
    }

    private void DashboardModelCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (Vm != null && sender is ComboBox { SelectedItem: string model }) Vm.ChatModel = model;
    }

    private async void ExplainProject_Click(object? sender, RoutedEventArgs e) { if (Vm != null) await Vm.ExplainProjectAsync(); }

    private async void ExplainSolution_Click(object? sender, RoutedEventArgs e) { if (Vm != null) await Vm.ExplainSolutionAsync(); }

    private async void ProcessChat_Click(object? sender, RoutedEventArgs e)
    {
        if (Vm == null) return;
        var message = ChatInput.Text;
        ChatInput.Text = string.Empty;
        await Vm.SendChatAsync(message);
    }
}
