/*
 * Builds a code editor control in code for a XAML template, with a context menu for editing,
 * bookmark navigation, code generation and build/run actions. BuildEditor reads the root
 * MainWindow, the base URI and the name scope from the XAML service provider. It wires the
 * clipboard and select-all items to click handlers on that window. Most items bind their Command
 * to the window's DataContext through an ancestor lookup, while Document, Undo, Redo and
 * IndentOrFormatCommand use plain paths against the inherited DataContext. The editor, the menu
 * and every item follow the window's EditorFontSize.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using AvaloniaEdit;

namespace DorvoVo.Views
{
    public partial class MainWindow : Window
    {
        private partial class Templates
        {
            /// <summary>
            /// The provider must supply an IRootObjectProvider whose root is a MainWindow, or the
            /// casts below throw; the URI context and name scope may be absent and are null-checked
            /// where used.
            /// </summary>
            public static object BuildEditor(IServiceProvider serviceProvider)
            {
                var rootProvider = (IRootObjectProvider)serviceProvider.GetService(typeof(IRootObjectProvider));
                var root = (MainWindow)rootProvider.RootObject;
                var uriContext = serviceProvider.GetService(typeof(IUriContext)) as IUriContext;
                var nameScope = serviceProvider.GetService(typeof(INameScope)) as INameScope;

                // Prefixes the path with "DataContext." and searches the logical tree for the
                // nearest Window, so WindowBinding("RunCommand") reads
                // Window.DataContext.RunCommand whatever the data context of the bound control is.
                static Binding WindowBinding(string path) => new Binding("DataContext." + path)
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(Window),
                        Tree = TreeType.Logical
                    }
                };

                // Appends a new item to the given collection (top-level or a submenu) and returns
                // it; a null gesture leaves InputGesture unset, so the bookmark items show their
                // two-step chords only in the header text.
                static MenuItem AddItem(ItemCollection items, string header, string gesture = null)
                {
                    var item = new MenuItem { Header = header };
                    if (gesture != null)
                        item.InputGesture = KeyGesture.Parse(gesture);
                    items.Add(item);
                    return item;
                }

                static void BindFontSize(MenuItem item) =>
                    item.Bind(TemplatedControl.FontSizeProperty, WindowBinding("EditorFontSize"));

                static void BindCommand(MenuItem item, IBinding binding) =>
                    item.Bind(MenuItem.CommandProperty, binding);

                var editor = new TextEditor();
                // No source is set, so the path resolves against the editor's inherited
                // DataContext, not the window's.
                editor.Bind(TextEditor.DocumentProperty, new Binding("Document"));
                editor.ShowLineNumbers = true;
                // Comma-separated families act as a fallback list; BaseUri is null when no
                // IUriContext was provided.
                editor.FontFamily = new FontFamily(uriContext?.BaseUri, "Cascadia Code, Consolas, Courier New");
                editor.Bind(TemplatedControl.FontSizeProperty, WindowBinding("EditorFontSize"));
                // Resource observables keep background and foreground in step when the named theme
                // resources change.
                editor.Bind(TemplatedControl.BackgroundProperty, editor.GetResourceObservable("SystemControlBackgroundAltHighBrush"));
                editor.Bind(TemplatedControl.ForegroundProperty, editor.GetResourceObservable("SystemControlForegroundBaseHighBrush"));
                editor.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
                editor.VerticalScrollBarVisibility = ScrollBarVisibility.Visible;
                // The handler lives on the root window, so the window gets the concrete editor
                // instance once it loads.
                editor.Loaded += root.Editor_Loaded;
                editor.Name = "EditorControl";
                // Registration lets the window find the control by name within the template's
                // scope; skipped when no name scope exists.
                nameScope?.Register("EditorControl", editor);

                var contextMenu = new ContextMenu();
                editor.ContextMenu = contextMenu;
                // The menu gets the same font size binding as the editor, and each item below
                // binds it again individually.
                contextMenu.Bind(TemplatedControl.FontSizeProperty, WindowBinding("EditorFontSize"));
                var items = contextMenu.Items;

                var goToDefinition = AddItem(items, "🔍 Ir a Definición", "F12");
                BindCommand(goToDefinition, WindowBinding("GoToDefinitionCommand"));
                BindFontSize(goToDefinition);

                items.Add(new Separator());

                var toggleBookmark = AddItem(items, "🔖 Alternar Marcador (Ctrl+K, Ctrl+K)");
                BindCommand(toggleBookmark, WindowBinding("ToggleBookmarkCommand"));
                BindFontSize(toggleBookmark);

                var nextBookmark = AddItem(items, "⏩ Siguiente Marcador (Ctrl+K, Ctrl+N)");
                BindCommand(nextBookmark, WindowBinding("GoToNextBookmarkCommand"));
                BindFontSize(nextBookmark);

                var previousBookmark = AddItem(items, "⏪ Marcador Anterior (Ctrl+K, Ctrl+P)");
                BindCommand(previousBookmark, WindowBinding("GoToPreviousBookmarkCommand"));
                BindFontSize(previousBookmark);

                items.Add(new Separator());

                var cut = AddItem(items, "Cortar", "Ctrl+X");
                cut.Click += root.MenuCut_Click;
                BindFontSize(cut);

                var copy = AddItem(items, "Copiar", "Ctrl+C");
                copy.Click += root.MenuCopy_Click;
                BindFontSize(copy);

                var paste = AddItem(items, "Pegar", "Ctrl+V");
                paste.Click += root.MenuPaste_Click;
                BindFontSize(paste);

                items.Add(new Separator());

                var undo = AddItem(items, "Deshacer", "Ctrl+Z");
                // Undo and Redo use plain paths, resolved against the inherited DataContext like
                // the Document binding.
                BindCommand(undo, new Binding("Undo"));
                BindFontSize(undo);

                var redo = AddItem(items, "Rehacer", "Ctrl+Y");
                BindCommand(redo, new Binding("Redo"));
                BindFontSize(redo);

                items.Add(new Separator());

                var selectAll = AddItem(items, "Seleccionar todo", "Ctrl+A");
                selectAll.Click += root.MenuSelectAll_Click;
                BindFontSize(selectAll);

                items.Add(new Separator());

                var indent = AddItem(items, "🧹 Identar Código", "Ctrl+I");
                BindCommand(indent, new Binding("IndentOrFormatCommand"));
                BindFontSize(indent);

                // Both indent and format bind the same IndentOrFormatCommand, so the two entries
                // trigger one action.
                var format = AddItem(items, "Dar formato al documento", "Ctrl+Shift+F");
                BindCommand(format, new Binding("IndentOrFormatCommand"));
                BindFontSize(format);

                items.Add(new Separator());

                // This item has no command; it only opens a submenu, and the four generators are
                // added to its Items.
                var generate = AddItem(items, "🛠\uFE0F Generar...");
                BindFontSize(generate);

                var gettersSetters = AddItem(generate.Items, "⚡ Generar Getters y Setters");
                BindCommand(gettersSetters, WindowBinding("GenerateGettersSettersCommand"));
                // Same effect as passing the gesture to AddItem; the gesture is set after creation
                // instead.
                gettersSetters.InputGesture = KeyGesture.Parse("Alt+Insert");
                BindFontSize(gettersSetters);

                var emptyConstructor = AddItem(generate.Items, "🏗\uFE0F Generar Constructor Vacío");
                BindCommand(emptyConstructor, WindowBinding("GenerateEmptyConstructorCommand"));
                BindFontSize(emptyConstructor);

                var constructorWithParams = AddItem(generate.Items, "🏗\uFE0F Generar Constructor con Atributos...");
                BindCommand(constructorWithParams, WindowBinding("GenerateConstructorWithParamsCommand"));
                BindFontSize(constructorWithParams);

                var toStringItem = AddItem(generate.Items, "📄 Generar toString()");
                BindCommand(toStringItem, WindowBinding("GenerateToStringCommand"));
                BindFontSize(toStringItem);

                items.Add(new Separator());

                var build = AddItem(items, "Compilar", "F6");
                BindCommand(build, WindowBinding("BuildCommand"));
                BindFontSize(build);

                var run = AddItem(items, "Ejecutar", "F5");
                BindCommand(run, WindowBinding("RunCommand"));
                BindFontSize(run);

                var stop = AddItem(items, "⏹ Detener", "Shift+F5");
                BindCommand(stop, WindowBinding("StopCommand"));
                BindFontSize(stop);

                // Only the editor is returned; the context menu stays reachable through its
                // ContextMenu property.
                return editor;
            }
        }
    }
}
