/*
 * Builds, in code, the Avalonia controls for one document tab's header and its right-click menu.
 * BuildTabHeader lays out the file name, a modified marker, an error marker and a close button,
 * then attaches the menu from BuildTabContextMenu. FileName, IsModified and HasErrors bind to the
 * header's own DataContext. Commands and font size go through WindowViewModelBinding to the
 * window's MainViewModel, and path-less bindings pass the bound object itself as the command
 * parameter.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using DorvoVo.ViewModels;

namespace DorvoVo.Views;

public partial class MainWindow : Window
{
    // ─── ContextMenu para pestañas ────────────────────────────────────────────

    private static ContextMenu BuildTabContextMenu()
    {
        // Each call returns a new menu, so no menu instance is shared between tabs. The menu's
        // font size follows MainViewModel.FontSize, and every item repeats that binding.
        var menu = new ContextMenu
        {
            [!ContextMenu.FontSizeProperty] = WindowViewModelBinding(nameof(MainViewModel.FontSize))
        };

        // An empty Binding() has no path, so CommandParameter receives the item's DataContext
        // itself; CloseTabCommand then knows which tab to close. InputGesture only shows "Ctrl+W"
        // as text in the menu and does not register the shortcut.
        var miClose = new MenuItem
        {
            Header = "✕ Cerrar",
            [!MenuItem.CommandProperty] = WindowViewModelBinding(nameof(MainViewModel.CloseTabCommand)),
            [!MenuItem.CommandParameterProperty] = new Binding(),
            InputGesture = KeyGesture.Parse("Ctrl+W"),
            [!MenuItem.FontSizeProperty] = WindowViewModelBinding(nameof(MainViewModel.FontSize))
        };
        var miCloseOthers = new MenuItem
        {
            Header = "Cerrar las demás",
            [!MenuItem.CommandProperty] = WindowViewModelBinding(nameof(MainViewModel.CloseOtherTabsCommand)),
            [!MenuItem.CommandParameterProperty] = new Binding(),
            [!MenuItem.FontSizeProperty] = WindowViewModelBinding(nameof(MainViewModel.FontSize))
        };
        var miCloseRight = new MenuItem
        {
            Header = "Cerrar pestañas a la derecha",
            [!MenuItem.CommandProperty] = WindowViewModelBinding(nameof(MainViewModel.CloseTabsToRightCommand)),
            [!MenuItem.CommandParameterProperty] = new Binding(),
            [!MenuItem.FontSizeProperty] = WindowViewModelBinding(nameof(MainViewModel.FontSize))
        };
        // No CommandParameter is bound here, so the command gets the same call whichever tab
        // opened the menu.
        var miCloseAll = new MenuItem
        {
            Header = "Cerrar todas",
            [!MenuItem.CommandProperty] = WindowViewModelBinding(nameof(MainViewModel.CloseAllTabsCommand)),
            [!MenuItem.FontSizeProperty] = WindowViewModelBinding(nameof(MainViewModel.FontSize))
        };
        var miCopyPath = new MenuItem
        {
            Header = "📋 Copiar ruta completa",
            [!MenuItem.CommandProperty] = WindowViewModelBinding(nameof(MainViewModel.CopyTabPathCommand)),
            [!MenuItem.CommandParameterProperty] = new Binding(),
            [!MenuItem.FontSizeProperty] = WindowViewModelBinding(nameof(MainViewModel.FontSize))
        };
        var miReveal = new MenuItem
        {
            Header = "📁 Abrir carpeta contenedora",
            [!MenuItem.CommandProperty] = WindowViewModelBinding(nameof(MainViewModel.RevealTabInExplorerCommand)),
            [!MenuItem.CommandParameterProperty] = new Binding(),
            [!MenuItem.FontSizeProperty] = WindowViewModelBinding(nameof(MainViewModel.FontSize))
        };

        menu.Items.Add(miClose);
        menu.Items.Add(miCloseOthers);
        menu.Items.Add(miCloseRight);
        menu.Items.Add(miCloseAll);
        // The separator splits the closing actions from the path and folder actions.
        menu.Items.Add(new Separator());
        menu.Items.Add(miCopyPath);
        menu.Items.Add(miReveal);

        return menu;
    }

    /// <summary>
    /// Construye el encabezado visual de una pestaña: nombre de archivo,
    /// indicador de modificado, indicador de errores y botón cerrar.
    /// </summary>
    private static StackPanel BuildTabHeader()
    {
        // A Transparent background, unlike a null one, makes the whole panel hit-testable.
        // Right-clicks in the spacing between the children then still open the context menu.
        var headerPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Background = Brushes.Transparent
        };
        // The menu is attached to the panel, so it opens from any part of the header.
        headerPanel.ContextMenu = BuildTabContextMenu();

        // "FileName" is a relative path resolved against the header's DataContext, not against the
        // window's view model.
        var tabName = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("FileName"),
            VerticalAlignment = VerticalAlignment.Center,
            [!TextBlock.FontSizeProperty] = WindowViewModelBinding(nameof(MainViewModel.FontSize))
        };

        // Asterisco que aparece cuando hay cambios sin guardar
        var modifiedIndicator = new TextBlock
        {
            Text = "*",
            // Visibilidad bindeada al estado IsModified del documento
            [!TextBlock.IsVisibleProperty] = new Binding("IsModified"),
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = FontWeight.Bold,
            Foreground = new SolidColorBrush(Color.FromRgb(0xE5, 0x14, 0x00))
        };

        // Icono de error (rojo) - visible si hay errores
        var errorIndicator = new TextBlock
        {
            Text = "●",
            [!TextBlock.IsVisibleProperty] = new Binding("HasErrors"),
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = FontWeight.Bold,
            Foreground = new SolidColorBrush(Color.FromRgb(0xDC, 0x26, 0x26)),
            FontSize = 11
        };
        ToolTip.SetTip(errorIndicator, "Este archivo contiene errores de compilación");

        // The button runs the same CloseTabCommand with the same parameter as the "Cerrar" menu
        // item, so both paths close the tab the same way.
        var closeButton = new Button
        {
            Content = "✕",
            [!Button.CommandProperty] = WindowViewModelBinding(nameof(MainViewModel.CloseTabCommand)),
            [!Button.CommandParameterProperty] = new Binding(),
            Margin = new Avalonia.Thickness(4, 0, 0, 0),
            Padding = new Avalonia.Thickness(2),
            FontSize = 10,
            Background = Brushes.Transparent
        };
        ToolTip.SetTip(closeButton, "Cerrar archivo");
        // The button's only content is a glyph, so an accessible name is set to give assistive
        // tools a readable label.
        Avalonia.Automation.AutomationProperties.SetName(closeButton, "Cerrar archivo");

        // The order in which children are added sets their left-to-right order: name, "*", error
        // dot, close button.
        headerPanel.Children.Add(tabName);
        headerPanel.Children.Add(modifiedIndicator);
        headerPanel.Children.Add(errorIndicator);
        headerPanel.Children.Add(closeButton);

        return headerPanel;
    }

    /// <summary>
    /// The binding looks for the nearest Window in the logical tree and reads
    /// DataContext.&lt;property&gt; from it. For example, "FontSize" becomes the path
    /// "DataContext.FontSize". This lets controls whose own DataContext is a document still reach
    /// MainViewModel members.
    /// </summary>
    private static Binding WindowViewModelBinding(string property) => new($"DataContext.{property}")
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
        {
            AncestorType = typeof(Window),
            Tree = TreeType.Logical
        }
    };
}
