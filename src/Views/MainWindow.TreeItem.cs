/*
 * Builds the row shown for each tree node: an icon and a bold name bound to the node's Icon and
 * Name, plus a context menu. Most menu commands bind to the node's Owner, while Añadir Librería
 * and every font size resolve against the enclosing Window's DataContext, so text scales with the
 * window's view model.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace DorvoVo.Views;

public partial class MainWindow : Window
{
    private StackPanel BuildTreeItem()
    {
        // A transparent background, unlike none, makes the gaps between children hit-testable for
        // clicks.
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Background = Brushes.Transparent
        };
        // Bubble routing lets releases on the icon or name reach this panel.
        panel.AddHandler(InputElement.PointerReleasedEvent, TreeItem_PointerReleased, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        var menu = new ContextMenu();
        panel.ContextMenu = menu;
        menu.Bind(TemplatedControl.FontSizeProperty, WindowFontSize());
        // Relative paths resolve against the row's DataContext, so the command comes from the
        // node's Owner.
        menu.Items.Add(TreeMenuItem("Nueva Clase", new Binding("Owner.NewClassCommand")));
        menu.Items.Add(TreeMenuItem("Nueva Interfaz", new Binding("Owner.NewInterfaceCommand")));
        menu.Items.Add(TreeMenuItem("Nueva Carpeta", new Binding("Owner.NewFolderCommand")));
        menu.Items.Add(new Separator());
        menu.Items.Add(TreeMenuItem("Renombrar (F2)", new Binding("Owner.RenameItemCommand")));
        menu.Items.Add(TreeMenuItem("Eliminar", new Binding("Owner.DeleteSelectedItemCommand")));
        // Unlike its siblings, this command comes from the window's view model, not the node.
        menu.Items.Add(TreeMenuItem("Añadir Librería (.jar)...", WindowViewModel("AddLibraryCommand")));
        menu.Items.Add(new Separator());
        menu.Items.Add(TreeMenuItem("Actualizar", new Binding("Owner.RefreshCommand")));

        var icon = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        icon.Bind(TextBlock.TextProperty, new Binding("Icon"));
        icon.Bind(TextBlock.FontSizeProperty, WindowFontSize());
        panel.Children.Add(icon);

        var name = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center
        };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        name.Bind(TextBlock.FontSizeProperty, WindowFontSize());
        panel.Children.Add(name);

        return panel;
    }

    /// <summary>
    /// Every menu item also follows the window font size.
    /// </summary>
    private static MenuItem TreeMenuItem(string header, Binding command)
    {
        var item = new MenuItem { Header = header };
        item.Bind(MenuItem.CommandProperty, command);
        item.Bind(TemplatedControl.FontSizeProperty, WindowFontSize());
        return item;
    }

    private static Binding WindowFontSize() => WindowViewModel("FontSize");

    /// <summary>
    /// Walks the logical tree, which still links a popup menu to its Window; WindowFontSize gives
    /// the path DataContext.FontSize.
    /// </summary>
    private static Binding WindowViewModel(string path) => new Binding("DataContext." + path)
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
        {
            AncestorType = typeof(Window),
            Tree = TreeType.Logical
        }
    };
}
