/*
 * Builds, in code, the visual row for one problem entry: a three-column grid holding an error
 * glyph, a red semibold label and a status line. Both labels get their text through bindings, so
 * their values come from the row's data context.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace DorvoVo.Views
{
    public partial class MainWindow : Window
    {
        private partial class Templates
        {
            public static object BuildProblemItem(IServiceProvider serviceProvider)
            {
                // The first two columns size to their content and the third takes the remaining
                // width, so a long status only affects its own column.
                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions
                    {
                        new ColumnDefinition(GridLength.Auto),
                        new ColumnDefinition(GridLength.Auto),
                        new ColumnDefinition(new GridLength(1.0, GridUnitType.Star))
                    },
                    Margin = new Thickness(3.0, 2.0, 3.0, 2.0)
                };

                var errorIcon = new TextBlock
                {
                    Text = "❌",
                    Margin = new Thickness(0.0, 0.0, 8.0, 0.0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(errorIcon, 0);
                grid.Children.Add(errorIcon);

                var warningText = new TextBlock
                {
                    FontWeight = FontWeight.SemiBold,
                    Foreground = new ImmutableSolidColorBrush(0xFFDC2626),
                    Margin = new Thickness(0.0, 0.0, 12.0, 0.0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(warningText, 1);
                // A binding by name resolves against the row's data context, so this property name
                // must match exactly.
                warningText.Bind(TextBlock.TextProperty, new Binding("BreBuildWarningMode"));
                grid.Children.Add(warningText);

                var statusText = new TextBlock
                {
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // The star column bounds this text's width, which lets the character ellipsis
                // shorten long status messages instead of widening the row.
                Grid.SetColumn(statusText, 2);
                statusText.Bind(TextBlock.TextProperty, new Binding("StatusText"));
                grid.Children.Add(statusText);

                return grid;
            }
        }
    }
}
