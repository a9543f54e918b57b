using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace PrireTra.Desktop.Views;

public partial class MainWindow : Window
{
    private partial class MainWindowViewBuilder
    {
        // Card of a quick contact in the list: badge, name/department and number
        public static object BuildQuickDialTemplate(IServiceProvider serviceProvider)
        {
            // Stretch lets the grid span the full button width, so the number column sits at the
            // right edge instead of after the text.
            var button = new Button
            {
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Padding                    = new Thickness(8, 8, 8, 8),
                Margin                     = new Thickness(0, 0, 0, 5)
            };
            // The item's own DataContext is the contact, so the command is looked up on the
            // DataContext of the enclosing Window. A different host type would leave the binding
            // unresolved.
            button.Bind(Button.CommandProperty, new Binding("DataContext.CallContactCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
            });
            // A path-less binding passes the contact itself as the command parameter.
            button.Bind(Button.CommandParameterProperty, new Binding());

            // Columns: badge, text taking the leftover width, number. The star column bounds the
            // name so its trimming can apply.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
            button.Content = grid;

            // A corner radius of 15 on a 30×30 border (half of each side) makes the badge a
            // circle. Change the three values together.
            var badge = new Border
            {
                Width        = 30,
                Height       = 30,
                CornerRadius = new CornerRadius(15, 15, 15, 15)
            };
            badge.Bind(Border.BackgroundProperty, new Binding("Color"));
            grid.Children.Add(badge);

            var initials = new TextBlock
            {
                Foreground          = new ImmutableSolidColorBrush(0xFF04121Cu),
                FontSize            = 9,
                FontWeight          = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment   = VerticalAlignment.Center
            };
            initials.Bind(TextBlock.TextProperty, new Binding("Initials"));
            badge.Child = initials;

            var info = new StackPanel
            {
                Margin            = new Thickness(8, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(info, 1);
            grid.Children.Add(info);

            // Long names end in an ellipsis instead of pushing the number out of view.
            var name = new TextBlock
            {
                FontSize     = 11,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            info.Children.Add(name);

            var departmentText = new TextBlock
            {
                FontSize   = 9,
                Foreground = new ImmutableSolidColorBrush(0xFF7895A8u)
            };
            departmentText.Bind(TextBlock.TextProperty, new Binding("Department"));
            info.Children.Add(departmentText);

            var numberText = new TextBlock
            {
                Foreground        = new ImmutableSolidColorBrush(0xFF49DCE9u),
                FontSize          = 11,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(numberText, 2);
            numberText.Bind(TextBlock.TextProperty, new Binding("Number"));
            grid.Children.Add(numberText);

            return button;
        }

        // Compact row with name/number and a remove button
        public static object BuildRemoveRowTemplate(IServiceProvider serviceProvider)
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Margin            = new Thickness(0, 2, 0, 2)
            };

            var info = new StackPanel();
            grid.Children.Add(info);

            var name = new TextBlock { FontSize = 9 };
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            info.Children.Add(name);

            var numberText = new TextBlock
            {
                FontSize   = 8,
                Foreground = new ImmutableSolidColorBrush(0xFF7F9EAFu)
            };
            numberText.Bind(TextBlock.TextProperty, new Binding("Number"));
            info.Children.Add(numberText);

            var removeButton = new Button { Padding = new Thickness(7, 3, 7, 3) };
            Grid.SetColumn(removeButton, 1);
            removeButton.Classes.Add("danger");
            // Same window-level lookup as the card's call command, here resolving
            // RemoveQuickContactCommand.
            removeButton.Bind(Button.CommandProperty, new Binding("DataContext.RemoveQuickContactCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
            });
            // The row's contact becomes the parameter of the remove command.
            removeButton.Bind(Button.CommandParameterProperty, new Binding());
            removeButton.Content = new TextBlock
            {
                Text     = "Remover",
                FontSize = 8
            };
            grid.Children.Add(removeButton);

            return grid;
        }
    }
}
