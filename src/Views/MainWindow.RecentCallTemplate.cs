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
        /// <summary>
        /// Builds one recent-call card. No binding names a source, so all of them resolve against the
        /// DataContext the card inherits, one call item per card.
        /// </summary>
        public static object BuildRecentCallTemplate(IServiceProvider serviceProvider)
        {
            var card = new Border
            {
                Background = new ImmutableSolidColorBrush(0xFF0A2032),
                BorderBrush = new ImmutableSolidColorBrush(0xFF1B4259),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(16),
                Margin = new Thickness(0, 0, 0, 10)
            };

            // Only the Star column stretches, so title and subtitle get whatever width is left
            // after the badge, the time and status block and the button take their content size.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(0, GridUnitType.Auto)),
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(0, GridUnitType.Auto)),
                    new ColumnDefinition(new GridLength(0, GridUnitType.Auto))
                }
            };
            card.Child = grid;

            // A corner radius of half the 42 size makes the badge a circle.
            var avatar = new Border
            {
                Width = 42,
                Height = 42,
                CornerRadius = new CornerRadius(21)
            };
            // No column is set, so the badge sits in column 0.
            grid.Children.Add(avatar);
            // Each call supplies its own badge colour through its Color property.
            avatar.Bind(Border.BackgroundProperty, new Binding("Color"));
            avatar.Child = new TextBlock
            {
                Text = "☎",
                Foreground = new ImmutableSolidColorBrush(0xFF04121C),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            var infoPanel = new StackPanel();
            grid.Children.Add(infoPanel);
            Grid.SetColumn(infoPanel, 1);
            infoPanel.Margin = new Thickness(13, 0, 13, 0);

            var titleText = new TextBlock();
            infoPanel.Children.Add(titleText);
            titleText.Bind(TextBlock.TextProperty, new Binding("Name"));
            titleText.FontWeight = FontWeight.SemiBold;

            var subtitleText = new TextBlock();
            infoPanel.Children.Add(subtitleText);
            subtitleText.Bind(TextBlock.TextProperty, new Binding("Number"));
            subtitleText.Foreground = new ImmutableSolidColorBrush(0xFF88A4B5);
            subtitleText.FontSize = 11;

            var statusPanel = new StackPanel();
            grid.Children.Add(statusPanel);
            Grid.SetColumn(statusPanel, 2);
            statusPanel.HorizontalAlignment = HorizontalAlignment.Right;

            var timeText = new TextBlock();
            statusPanel.Children.Add(timeText);
            timeText.Bind(TextBlock.TextProperty, new Binding("Time"));

            var statusText = new TextBlock();
            statusPanel.Children.Add(statusText);
            statusText.Bind(TextBlock.TextProperty, new Binding("Status"));
            statusText.Foreground = new ImmutableSolidColorBrush(0xFF6F8EA1);
            statusText.FontSize = 10;
            statusText.HorizontalAlignment = HorizontalAlignment.Right;

            var deleteButton = new Button();
            grid.Children.Add(deleteButton);
            Grid.SetColumn(deleteButton, 3);
            deleteButton.Classes.Add("ghost");
            // The card's DataContext is a single call, so the command is looked up on the
            // enclosing Window's DataContext instead. A card not hosted in a Window gets no
            // command.
            deleteButton.Bind(Button.CommandProperty, new Binding("DataContext.DeleteRecentCallCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(Window)
                }
            });
            // An empty-path binding passes the card's own DataContext, the call item, as the
            // parameter, which lets one shared command know which call to delete.
            deleteButton.Bind(Button.CommandParameterProperty, new Binding());
            deleteButton.Padding = new Thickness(8, 4, 8, 4);
            deleteButton.Margin = new Thickness(8, 0, 0, 0);
            ToolTip.SetTip(deleteButton, "Apagar esta chamada");
            deleteButton.Content = new TextBlock
            {
                Text = "×",
                Foreground = new ImmutableSolidColorBrush(0xFFFF8AA2),
                FontSize = 18
            };

            return card;
        }
    }
}
