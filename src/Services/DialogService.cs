/*
 * Builds the application's dialog windows entirely in code: confirmation, message, text input,
 * about, field selection and snippet help. Each public method first looks up the desktop main
 * window as the owner, then assembles a fresh control tree and wires its buttons to close the
 * window, passing a result back where one is needed. When an owner exists, the window is shown
 * modally with ShowDialog and awaited. Without one, the confirmation, message and field-selection
 * dialogs are shown modeless and a TaskCompletionSource waits for them to close; the input dialog
 * returns null, the about dialog shows nothing, and the snippet help is shown without waiting.
 * Calls share no state, because every call builds its own window and handlers.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;

namespace DorvoVo.Services
{
    /// <summary>
    /// Stateless implementation of IDialogService, so one instance can serve any number of calls.
    /// </summary>
    public class DialogService : IDialogService
    {
        /// <summary>
        /// Returns the main window only under the classic desktop lifetime. Under any other
        /// lifetime, or before a main window is set, the result is null, and each dialog method
        /// picks its no-owner path from that null.
        /// </summary>
        private static Window? GetOwnerWindow()
        {
            return (Avalonia.Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        }

        /// <summary>
        /// Resolves to true only through the confirm button. The cancel button, Escape and closing
        /// from the title bar all resolve to false.
        /// </summary>
        public async Task<bool> ShowConfirmationDialogAsync(string title, string message, string confirmText = "Aceptar", string cancelText = "Cancelar")
        {
            var owner = GetOwnerWindow();
            
            // SizeToContent.Height keeps the width at 480 and lets the height follow the content,
            // up to MaxHeight 500.
            var dialog = new Window
            {
                Title = title,
                Width = 480,
                MinWidth = 420,
                MaxWidth = 600,
                MaxHeight = 500,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                CanResize = false
            };

            var panel = new StackPanel
            {
                Margin = new Avalonia.Thickness(20),
                Spacing = 20
            };

            var iconMsgPanel = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Spacing = 15,
                VerticalAlignment = VerticalAlignment.Center
            };

            var msgIcon = new TextBlock
            {
                Text = "ℹ️",
                FontSize = 32,
                VerticalAlignment = VerticalAlignment.Top
            };

            // A horizontal StackPanel measures its children with unbounded width, so without
            // MaxWidth 380 the text would never wrap and would widen the window instead.
            var msgText = new TextBlock
            {
                Text = message,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 13,
                MaxWidth = 380
            };

            // Messages taller than 300 scroll inside the dialog rather than pushing the buttons
            // past the window's MaxHeight.
            var scrollViewer = new ScrollViewer
            {
                MaxHeight = 300,
                Content = msgText
            };

            iconMsgPanel.Children.Add(msgIcon);
            iconMsgPanel.Children.Add(scrollViewer);

            var buttonPanel = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Spacing = 12,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right
            };

            // IsCancel makes Escape click this button, so Escape takes the same false path as a
            // mouse click.
            var cancelButton = new Button
            {
                Content = cancelText,
                Padding = new Avalonia.Thickness(15, 6),
                IsCancel = true
            };
            // The argument to Close becomes the value returned by ShowDialog<bool> in the owner
            // branch.
            cancelButton.Click += (_, _) => dialog.Close(false);

            var confirmButton = new Button
            {
                Content = confirmText,
                Background = Avalonia.Media.SolidColorBrush.Parse("#2196F3"),
                Foreground = Avalonia.Media.Brushes.White,
                FontWeight = Avalonia.Media.FontWeight.Bold,
                Padding = new Avalonia.Thickness(15, 6),
                IsDefault = true
            };
            // IsDefault on this button lets Enter confirm, and confirming passes true to Close.
            confirmButton.Click += (_, _) => dialog.Close(true);

            buttonPanel.Children.Add(cancelButton);
            buttonPanel.Children.Add(confirmButton);

            panel.Children.Add(iconMsgPanel);
            panel.Children.Add(buttonPanel);

            dialog.Content = panel;

            // With an owner, the await lasts until the modal window closes. A close without a
            // result, such as from the title bar, yields false, the default of bool.
            if (owner != null)
            {
                return await dialog.ShowDialog<bool>(owner);
            }
            else
            {
                // Here the window is modeless, so ShowDialog's result is unavailable and this
                // source carries the answer instead.
                var tcs = new TaskCompletionSource<bool>();
                // Covers closing through the title bar, where no button handler runs. Posted, so the
                // confirm button's own result, set just after the close it causes, comes first.
                dialog.Closed += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(() => tcs.TrySetResult(false));
                // Click handlers run in the order they were added, so the Close(true) handler
                // above runs first and this line sets true before the posted false from Closed can
                // run; TrySetResult ignores whichever value comes second.
                confirmButton.Click += (_, _) => tcs.TrySetResult(true);
                // Redundant with the Closed handler, but harmless, since TrySetResult keeps only
                // the first value set.
                cancelButton.Click += (_, _) => tcs.TrySetResult(false);
                // Show returns at once, so the await on the next line is what holds the caller
                // until a button or the title bar ends the dialog.
                dialog.Show();
                return await tcs.Task;
            }
        }

        /// <summary>
        /// Completes once the user dismisses the message; there is no result to report.
        /// </summary>
        public async Task ShowMessageDialogAsync(string title, string message)
        {
            var owner = GetOwnerWindow();

            var dialog = new Window
            {
                Title = title,
                Width = 440,
                MinWidth = 380,
                MaxWidth = 600,
                MaxHeight = 450,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                CanResize = false
            };

            var panel = new StackPanel
            {
                Margin = new Avalonia.Thickness(20),
                Spacing = 20
            };

            var iconMsgPanel = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Spacing = 15,
                VerticalAlignment = VerticalAlignment.Center
            };

            var msgIcon = new TextBlock
            {
                Text = "ℹ️",
                FontSize = 32,
                VerticalAlignment = VerticalAlignment.Top
            };

            var msgText = new TextBlock
            {
                Text = message,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 13,
                MaxWidth = 340
            };

            var scrollViewer = new ScrollViewer
            {
                MaxHeight = 260,
                Content = msgText
            };

            iconMsgPanel.Children.Add(msgIcon);
            iconMsgPanel.Children.Add(scrollViewer);

            var buttonPanel = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Spacing = 10,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right
            };

            // Both IsDefault and IsCancel are set, so Enter and Escape each dismiss the dialog
            // through this single button.
            var okButton = new Button
            {
                Content = "Aceptar",
                Background = Avalonia.Media.SolidColorBrush.Parse("#2196F3"),
                Foreground = Avalonia.Media.Brushes.White,
                FontWeight = Avalonia.Media.FontWeight.Bold,
                Padding = new Avalonia.Thickness(20, 6),
                IsDefault = true,
                IsCancel = true
            };
            // With no argument to Close, the owner path awaits the non-generic ShowDialog, which
            // carries no result.
            okButton.Click += (_, _) => dialog.Close();

            buttonPanel.Children.Add(okButton);

            panel.Children.Add(iconMsgPanel);
            panel.Children.Add(buttonPanel);

            dialog.Content = panel;

            if (owner != null)
            {
                // Waits until the modal window closes, whichever way it is closed.
                await dialog.ShowDialog(owner);
            }
            else
            {
                // The bool value is never read; the task only signals that the window has gone.
                var tcs = new TaskCompletionSource<bool>();
                // Closed fires for every way of closing, including the title bar, so the wait
                // below always ends once the window closes.
                dialog.Closed += (_, _) => tcs.TrySetResult(true);
                okButton.Click += (_, _) => tcs.TrySetResult(true);
                dialog.Show();
                await tcs.Task;
            }
        }

        /// <summary>
        /// Returns the text in the box when accepted, and null when cancelled or closed from the
        /// title bar. Callers must treat null as cancel and check for empty text themselves.
        /// </summary>
        public async Task<string?> ShowInputDialogAsync(string title, string defaultValue = "")
        {
            var owner = GetOwnerWindow();

            // A fixed Width and Height are used here, not SizeToContent, so the layout is sized to
            // exactly one label, one box and one row of buttons.
            var dialog = new Window
            {
                Title = title,
                Width = 400,
                Height = 160,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                CanResize = false
            };

            var panel = new StackPanel
            {
                Margin = new Avalonia.Thickness(20),
                Spacing = 15
            };

            var label = new TextBlock
            {
                Text = "Ingresa el nombre:",
                FontWeight = Avalonia.Media.FontWeight.Bold
            };

            // Starts with defaultValue, which the Opened handler below selects, so typing replaces
            // it outright.
            var textBox = new TextBox
            {
                Text = defaultValue,
                SelectionBrush = Avalonia.Media.SolidColorBrush.Parse("#007ACC"),
                SelectionForegroundBrush = Avalonia.Media.Brushes.White
            };

            var buttonPanel = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Spacing = 10,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right
            };

            var okButton = new Button
            {
                Content = "Aceptar",
                Background = Avalonia.Media.SolidColorBrush.Parse("#2196F3"),
                Foreground = Avalonia.Media.Brushes.White,
                Padding = new Avalonia.Thickness(15, 5),
                IsDefault = true
            };

            var cancelButton = new Button
            {
                Content = "Cancelar",
                Padding = new Avalonia.Thickness(15, 5),
                IsCancel = true
            };

            // The current text is read only when OK is clicked, so edits made up to that moment
            // are the ones returned.
            okButton.Click += (_, _) => dialog.Close(textBox.Text);
            // A null result matches what ShowDialog<string?> returns on a title-bar close, so
            // callers see one value for every way of cancelling.
            cancelButton.Click += (_, _) => dialog.Close((string?)null);

            // Cancel is added first, so OK lands rightmost, next to the right edge of the
            // right-aligned panel.
            buttonPanel.Children.Add(cancelButton);
            buttonPanel.Children.Add(okButton);

            panel.Children.Add(label);
            panel.Children.Add(textBox);
            panel.Children.Add(buttonPanel);

            dialog.Content = panel;
            
            // Focus and SelectAll wait for Opened because the text box cannot take focus before
            // the window is shown.
            dialog.Opened += (s, e) =>
            {
                textBox.Focus();
                textBox.SelectAll();
            };

            // The no-owner branch does not create a window at all, and its null looks the same to
            // the caller as a cancel.
            if (owner != null)
            {
                return await dialog.ShowDialog<string?>(owner);
            }
            else
            {
                // Sin ventana dueña no se muestra el diálogo
                return null;
            }
        }

        /// <summary>
        /// Shows product name, version and description. It does so only when an owner window
        /// exists; otherwise it completes without displaying anything.
        /// </summary>
        public async Task ShowAboutDialogAsync()
        {
            var owner = GetOwnerWindow();

            var dialog = new Window
            {
                Title = "Acerca de DorvoVo Java IDE",
                Width = 350,
                Height = 220,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                CanResize = false
            };

            var panel = new StackPanel
            {
                Margin = new Avalonia.Thickness(25),
                Spacing = 15,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center
            };

            var titleText = new TextBlock
            {
                Text = "DorvoVo Java IDE",
                FontSize = 24,
                FontWeight = Avalonia.Media.FontWeight.Bold,
                Foreground = Avalonia.Media.SolidColorBrush.Parse("#2196F3"),
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center
            };

            // Read from the running assembly at each call, so the dialog follows the build's own
            // version number.
            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            var versionText = version != null ? $"Versión {version.Major}.{version.Minor}.{version.Build}" : "Versión 2.0.1";

            var versionTextBlock = new TextBlock
            {
                Text = versionText,
                FontSize = 14,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center
            };

            var descText = new TextBlock
            {
                Text = "Un entorno de desarrollo minimalista",
                FontSize = 14,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap
            };

            var okButton = new Button
            {
                Content = "Aceptar",
                Width = 100,
                HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                Background = Avalonia.Media.SolidColorBrush.Parse("#2196F3"),
                Foreground = Avalonia.Media.Brushes.White,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                Margin = new Avalonia.Thickness(0, 10, 0, 0),
                IsDefault = true,
                IsCancel = true
            };
            okButton.Click += (_, _) => dialog.Close();

            panel.Children.Add(titleText);
            panel.Children.Add(versionTextBlock);
            panel.Children.Add(descText);
            panel.Children.Add(okButton);

            dialog.Content = panel;

            // No else branch: without an owner the method returns without showing the window.
            if (owner != null)
            {
                await dialog.ShowDialog(owner);
            }
        }

        /// <summary>
        /// Lets the user pick a subset of fields. It returns the checked fields in their original
        /// order, an empty list if Generate is clicked with none checked, or null when cancelled or
        /// closed any other way.
        /// </summary>
        public async Task<List<JavaFieldInfo>?> ShowFieldSelectionDialogAsync(
            string title,
            string instruction,
            List<JavaFieldInfo> fields)
        {
            var owner = GetOwnerWindow();

            var dialog = new Window
            {
                Title = title,
                Width = 460,
                Height = 420,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                CanResize = false
            };

            var panel = new StackPanel
            {
                Margin = new Avalonia.Thickness(20),
                Spacing = 14
            };

            // Encabezado
            var headerPanel = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Spacing = 10,
                VerticalAlignment = VerticalAlignment.Center
            };
            var headerIcon = new TextBlock
            {
                Text = "🏗️",
                FontSize = 24,
                VerticalAlignment = VerticalAlignment.Center
            };
            var headerText = new TextBlock
            {
                Text = title,
                FontSize = 16,
                FontWeight = Avalonia.Media.FontWeight.Bold,
                VerticalAlignment = VerticalAlignment.Center
            };
            headerPanel.Children.Add(headerIcon);
            headerPanel.Children.Add(headerText);

            var instructionText = new TextBlock
            {
                Text = instruction,
                FontSize = 13,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                Opacity = 0.85
            };

            // Acciones masivas rápidas
            var quickActions = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Spacing = 10
            };

            var checkAllButton = new Button
            {
                Content = "Marcar todos",
                Padding = new Avalonia.Thickness(8, 4),
                FontSize = 11,
                Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand)
            };

            var uncheckAllButton = new Button
            {
                Content = "Desmarcar todos",
                Padding = new Avalonia.Thickness(8, 4),
                FontSize = 11,
                Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand)
            };

            quickActions.Children.Add(checkAllButton);
            quickActions.Children.Add(uncheckAllButton);

            // Lista de campos
            var fieldsList = new StackPanel { Spacing = 6 };
            // Pairs each field with its own checkbox, so the selection can be read back without
            // matching on display text. Two fields with the same type and name therefore stay
            // distinct.
            var fieldCheckboxes = new List<(JavaFieldInfo Info, CheckBox CheckBox)>();

            // Every field starts checked, so clicking Generate straight away returns all of them.
            foreach (var f in fields)
            {
                // The label is type then name, for example "int edad" for a field of type int
                // named edad.
                var cb = new CheckBox
                {
                    Content = $"{f.Type} {f.Name}",
                    IsChecked = true,
                    FontSize = 13,
                    Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand)
                };
                fieldCheckboxes.Add((f, cb));
                fieldsList.Children.Add(cb);
            }

            // Only the IsChecked values change, so the order of the list and of the result stays
            // the same.
            checkAllButton.Click += (_, _) =>
            {
                foreach (var item in fieldCheckboxes) item.CheckBox.IsChecked = true;
            };

            uncheckAllButton.Click += (_, _) =>
            {
                foreach (var item in fieldCheckboxes) item.CheckBox.IsChecked = false;
            };

            // Horizontal scrolling is disabled, so long labels are measured against the visible
            // width. The fixed Height of 180 keeps long field lists from growing the fixed-size
            // window.
            var scrollViewer = new ScrollViewer
            {
                Content = fieldsList,
                Height = 180,
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto
            };

            // Panel de scroll en borde estético
            bool isDark = Avalonia.Application.Current?.ActualThemeVariant == Avalonia.Styling.ThemeVariant.Dark;
            // isDark is read once while the dialog is being built, so a theme change while the
            // dialog is open does not recolour this border.
            var scrollBorder = new Border
            {
                BorderBrush = Avalonia.Media.SolidColorBrush.Parse(isDark ? "#3F3F46" : "#CBD5E1"),
                BorderThickness = new Avalonia.Thickness(1),
                CornerRadius = new Avalonia.CornerRadius(4),
                Padding = new Avalonia.Thickness(10),
                Child = scrollViewer
            };

            // Área de botones finales
            var buttonPanel = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Spacing = 12,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                Margin = new Avalonia.Thickness(0, 6, 0, 0)
            };

            // Captured by both button handlers and read after the window closes. Staying null when
            // the dialog is closed from the title bar makes that close count as a cancel.
            List<JavaFieldInfo>? result = null;

            var cancelButton = new Button
            {
                Content = "Cancelar",
                Width = 90,
                HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
                IsCancel = true
            };
            // Sets null explicitly, so a cancel after an earlier state still reports cancel.
            cancelButton.Click += (_, _) =>
            {
                result = null;
                dialog.Close();
            };

            var generateButton = new Button
            {
                Content = "Generar",
                Width = 110,
                HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                Background = Avalonia.Media.SolidColorBrush.Parse("#2563EB"),
                Foreground = Avalonia.Media.Brushes.White,
                FontWeight = Avalonia.Media.FontWeight.Bold,
                Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
                IsDefault = true
            };
            // Builds the result before Close, because the awaited close in the caller then reads
            // result right away.
            generateButton.Click += (_, _) =>
            {
                // A new, possibly empty list, which keeps "generate nothing" (empty) apart from
                // cancel (null). Example: with fields a, b and c and b unchecked, the result is
                // [a, c].
                result = new List<JavaFieldInfo>();
                foreach (var item in fieldCheckboxes)
                {
                    // IsChecked is a nullable bool, so comparing with true treats an indeterminate
                    // state as unchecked.
                    if (item.CheckBox.IsChecked == true)
                    {
                        result.Add(item.Info);
                    }
                }
                dialog.Close();
            };

            buttonPanel.Children.Add(cancelButton);
            buttonPanel.Children.Add(generateButton);

            panel.Children.Add(headerPanel);
            panel.Children.Add(instructionText);
            panel.Children.Add(quickActions);
            panel.Children.Add(scrollBorder);
            panel.Children.Add(buttonPanel);

            dialog.Content = panel;

            // Both branches only wait for the window to close; the result comes from the captured
            // local, not from ShowDialog.
            if (owner != null)
            {
                await dialog.ShowDialog(owner);
            }
            else
            {
                // Show does not wait for the window, so the close is awaited before result is read.
                var closed = new TaskCompletionSource<bool>();
                dialog.Closed += (_, _) => closed.TrySetResult(true);
                dialog.Show();
                await closed.Task;
            }
            // Holds whatever the last button handler stored, or null if the window closed without
            // either button.
            return result;
        }

        /// <summary>
        /// Shows a reference of the editor's Tab-expanded keywords and of the order used for
        /// generated class members. Without an owner, the window is shown modeless and the method
        /// returns without waiting for it to close.
        /// </summary>
        public async Task ShowSnippetsHelpDialogAsync()
        {
            var owner = GetOwnerWindow();

            var dialog = new Window
            {
                Title = "⚡ Comandos y Plantillas de Código (Snippets) - DorvoVo",
                Width = 580,
                Height = 560,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                CanResize = false
            };

            // The DockPanel lays out the header at the top and the close button at the bottom, and
            // the last child added fills the space left between them.
            var mainPanel = new DockPanel { Margin = new Avalonia.Thickness(20) };

            // Header
            var headerPanel = new StackPanel { Spacing = 4, Margin = new Avalonia.Thickness(0, 0, 0, 14) };
            // Docking is set before the header is added; the order in which children are added
            // decides which edge claims space first.
            DockPanel.SetDock(headerPanel, Dock.Top);
            headerPanel.Children.Add(new TextBlock
            {
                Text = "⚡ Plantillas Rápidas y Generación de Código",
                FontSize = 18,
                FontWeight = Avalonia.Media.FontWeight.Bold,
                Foreground = Avalonia.Media.SolidColorBrush.Parse("#2563EB")
            });
            headerPanel.Children.Add(new TextBlock
            {
                Text = "Escribe la palabra clave en el editor y presiona la tecla TAB para expandir el código automáticamente.",
                FontSize = 12,
                Opacity = 0.8,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap
            });
            mainPanel.Children.Add(headerPanel);

            // Footer Button
            bool isDark = Avalonia.Application.Current?.ActualThemeVariant == Avalonia.Styling.ThemeVariant.Dark;
            // Default and cancel at once, so both Enter and Escape close the help window.
            var closeButton = new Button
            {
                Content = "Entendido",
                Width = 110,
                HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                Background = Avalonia.Media.SolidColorBrush.Parse("#2563EB"),
                Foreground = Avalonia.Media.Brushes.White,
                FontWeight = Avalonia.Media.FontWeight.Bold,
                Margin = new Avalonia.Thickness(0, 14, 0, 0),
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                IsDefault = true,
                IsCancel = true,
                Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand)
            };
            closeButton.Click += (_, _) => dialog.Close();
            // Added before the scroll viewer, so the button keeps its place at the bottom and the
            // scroll area gets only the remaining height.
            DockPanel.SetDock(closeButton, Dock.Bottom);
            mainPanel.Children.Add(closeButton);

            // Centro: ScrollViewer con categorías y tablas
            var scrollPanel = new StackPanel { Spacing = 14 };

            // Both scroll directions are left at their defaults, so a long list or wide example
            // text scrolls instead of growing the fixed-size window.
            var scrollViewer = new ScrollViewer
            {
                Content = scrollPanel
            };

            // Sub-función para crear una fila de plantilla
            void AddSnippetRow(Grid grid, int row, string keyword, string description, string example)
            {
                // Adds one Auto-height row per call, so the row argument must equal the number of
                // rows added before the call, or cells land in the wrong row or in rows that do
                // not exist yet.
                grid.RowDefinitions.Add(new RowDefinition(Avalonia.Controls.GridLength.Auto));

                var keywordBorder = new Border
                {
                    Background = Avalonia.Media.SolidColorBrush.Parse(isDark ? "#1E293B" : "#E0F2FE"),
                    CornerRadius = new Avalonia.CornerRadius(4),
                    Padding = new Avalonia.Thickness(6, 2),
                    Margin = new Avalonia.Thickness(0, 2, 8, 2),
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left
                };
                keywordBorder.Child = new TextBlock
                {
                    Text = keyword,
                    FontWeight = Avalonia.Media.FontWeight.Bold,
                    Foreground = Avalonia.Media.SolidColorBrush.Parse(isDark ? "#38BDF8" : "#0369A1"),
                    FontFamily = "Cascadia Code, Consolas, Courier New",
                    FontSize = 12
                };
                // The keyword chip sits in column 0 (110 wide), the description in column 1 (150
                // wide) and the example in the star column 2, which takes the rest.
                Grid.SetRow(keywordBorder, row);
                Grid.SetColumn(keywordBorder, 0);
                grid.Children.Add(keywordBorder);

                var descText = new TextBlock
                {
                    Text = description,
                    VerticalAlignment = VerticalAlignment.Center,
                    FontSize = 12,
                    FontWeight = Avalonia.Media.FontWeight.SemiBold
                };
                Grid.SetRow(descText, row);
                Grid.SetColumn(descText, 1);
                grid.Children.Add(descText);

                // CharacterEllipsis trims examples too long for the star column, rather than
                // wrapping them onto a second line.
                var exampleText = new TextBlock
                {
                    Text = example,
                    VerticalAlignment = VerticalAlignment.Center,
                    FontSize = 11,
                    Opacity = 0.7,
                    FontFamily = "Cascadia Code, Consolas, Courier New",
                    TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis
                };
                Grid.SetRow(exampleText, row);
                Grid.SetColumn(exampleText, 2);
                grid.Children.Add(exampleText);
            }

            // Categoria 1: Java Core & Sout
            scrollPanel.Children.Add(new TextBlock
            {
                Text = "⌨️ Expansión con Tecla TAB",
                FontWeight = Avalonia.Media.FontWeight.Bold,
                FontSize = 14,
                Margin = new Avalonia.Thickness(0, 0, 0, 6)
            });

            // Only column definitions are given here; the rows come one by one from AddSnippetRow.
            var snippetGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("110, 150, *")
            };

            // Post-increment passes the current index and then advances it, so the calls below
            // fill rows 0 through 10 and leave snippetRow at 11.
            int snippetRow = 0;
            // Each call adds one row with three cells; adding another snippet needs only one more
            // call in this sequence.
            AddSnippetRow(snippetGrid, snippetRow++, "sout + Tab", "Imprimir por consola", "System.out.println();");
            AddSnippetRow(snippetGrid, snippetRow++, "serr + Tab", "Imprimir error", "System.err.println();");
            AddSnippetRow(snippetGrid, snippetRow++, "main + Tab", "Método principal", "public static void main(String[] args)");
            AddSnippetRow(snippetGrid, snippetRow++, "psvm + Tab", "Método principal", "public static void main(String[] args)");
            AddSnippetRow(snippetGrid, snippetRow++, "for / fori", "Bucle for con contador", "for (int i = 0; i < 10; i++)");
            AddSnippetRow(snippetGrid, snippetRow++, "fore / foreach", "Bucle for-each", "for (Object item : collection)");
            AddSnippetRow(snippetGrid, snippetRow++, "while + Tab", "Bucle while", "while (condition) { }");
            AddSnippetRow(snippetGrid, snippetRow++, "dowhile + Tab", "Bucle do-while", "do { } while (condition);");
            AddSnippetRow(snippetGrid, snippetRow++, "ifelse + Tab", "Condicional if-else", "if (condition) { } else { }");
            AddSnippetRow(snippetGrid, snippetRow++, "trycatch + Tab", "Captura de errores", "try { } catch (Exception e) { }");
            AddSnippetRow(snippetGrid, snippetRow++, "switch + Tab", "Estructura switch", "switch (variable) { case ... }");

            scrollPanel.Children.Add(snippetGrid);

            scrollPanel.Children.Add(new Border
            {
                Height = 1,
                Background = Avalonia.Media.SolidColorBrush.Parse(isDark ? "#3F3F46" : "#CBD5E1"),
                Margin = new Avalonia.Thickness(0, 10, 0, 10),
                Opacity = 0.5
            });

            // Categoria 2: Generadores desde Selección
            scrollPanel.Children.Add(new TextBlock
            {
                Text = "🏗️ Generación Automatizada (Alt+Insert o Menú Código)",
                FontWeight = Avalonia.Media.FontWeight.Bold,
                FontSize = 14,
                Margin = new Avalonia.Thickness(0, 0, 0, 6)
            });

            scrollPanel.Children.Add(new TextBlock
            {
                Text = "DorvoVo mantiene el orden canónico estricto en tu clase Java:\n  1. 📌 Atributos (campos de la clase)\n  2. 🏗️ Constructores (vacío y con parámetros seleccionables)\n  3. ⚡ Getters y Setters (con soporte boolean is...)\n  4. 📄 toString() (@Override al final de la clase)",
                FontSize = 12,
                Opacity = 0.85,
                LineHeight = 18
            });

            // Added last on purpose, so the DockPanel's last-child fill gives the scroll viewer
            // all the space left between header and button.
            mainPanel.Children.Add(scrollViewer);

            dialog.Content = mainPanel;

            // With an owner, the await lasts until the help window is closed.
            if (owner != null)
            {
                await dialog.ShowDialog(owner);
            }
            else
            {
                // Show does not block, so the returned task completes while the window may still
                // be open.
                dialog.Show();
            }
        }
    }
}
