/*
 * Builds the window's content and a card layout for one quick contact. InitializeComponent runs
 * the stored rootBuilder delegate when one is set, and otherwise builds the content from a new
 * root service provider. BuildContactCardTemplate returns an unattached Border tree whose texts
 * and avatar colour bind to the contact in its inherited DataContext. The card's call button
 * instead looks up to the enclosing Window for its command.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Markup.Xaml.XamlIl.Runtime;

namespace PrireTra.Desktop.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// When rootBuilder is non-null it builds the whole window by itself, and the BuildContent
        /// fallback is skipped.
        /// </summary>
        static void InitializeComponent(MainWindow window)
        {
            if (rootBuilder is not null)
            {
                rootBuilder(window);
                return;
            }
            BuildContent(XamlIlRuntimeHelpers.CreateRootServiceProviderV3(null), window);
        }
        private partial class MainWindowViewBuilder
        {
            /// <summary>
            /// Each call creates a new, unparented tree, so every contact shown gets its own card
            /// instance; the serviceProvider argument is not read here.
            /// </summary>
            public static object BuildContactCardTemplate(IServiceProvider serviceProvider)
            {
                var root = new Border();
                root.Background = new ImmutableSolidColorBrush(0xFF0A2032);
                root.BorderBrush = new ImmutableSolidColorBrush(0xFF1B4259);
                root.BorderThickness = new Thickness(1, 1, 1, 1);
                root.CornerRadius = new CornerRadius(14, 14, 14, 14);
                root.Padding = new Thickness(15, 15, 15, 15);
                root.Margin = new Thickness(0, 0, 0, 10);

                var grid = new Grid();
                root.Child = grid;
                // The columns are Auto, Star and Auto: the avatar and button keep their natural
                // widths and the details column takes the rest. For example, with a 44-wide avatar
                // and a 100-wide button in a grid 400 wide, the details column gets 256.
                var columns = new ColumnDefinitions();
                columns.Add(new ColumnDefinition(0, GridUnitType.Auto));
                columns.Add(new ColumnDefinition(1, GridUnitType.Star));
                columns.Add(new ColumnDefinition(0, GridUnitType.Auto));
                grid.ColumnDefinitions = columns;

                // With no Grid.SetColumn call, the avatar stays in the default column 0.
                var avatar = new Border();
                grid.Children.Add(avatar);
                avatar.Width = 44;
                avatar.Height = 44;
                // A radius of half the 44 width and height rounds the square into a circle.
                avatar.CornerRadius = new CornerRadius(22, 22, 22, 22);
                // Color, Initials, Name and Department resolve against the DataContext, the
                // quick contact inherited from wherever the returned Border is placed.
                avatar.Bind(Border.BackgroundProperty, new Binding("Color"));

                var avatarText = new TextBlock();
                avatar.Child = avatarText;
                avatarText.Bind(TextBlock.TextProperty, new Binding("Initials"));
                avatarText.Foreground = new ImmutableSolidColorBrush(0xFF04121C);
                avatarText.FontWeight = FontWeight.Bold;
                avatarText.HorizontalAlignment = HorizontalAlignment.Center;
                avatarText.VerticalAlignment = VerticalAlignment.Center;

                var details = new StackPanel();
                grid.Children.Add(details);
                Grid.SetColumn(details, 1);
                details.Margin = new Thickness(13, 0, 13, 0);
                details.VerticalAlignment = VerticalAlignment.Center;

                var nameText = new TextBlock();
                details.Children.Add(nameText);
                nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
                nameText.FontWeight = FontWeight.SemiBold;

                var departmentText = new TextBlock();
                details.Children.Add(departmentText);
                departmentText.Bind(TextBlock.TextProperty, new Binding("Department"));
                departmentText.Foreground = new ImmutableSolidColorBrush(0xFF7E9CAE);
                departmentText.FontSize = 11;

                var button = new Button();
                grid.Children.Add(button);
                Grid.SetColumn(button, 2);
                // The success class lets styles select this button by class name.
                button.Classes.Add("success");
                // The card's own DataContext is the contact, so the command is read from the
                // DataContext of the nearest ancestor Window. Until the card sits inside a Window,
                // this binding has no source.
                button.Bind(Button.CommandProperty, new Binding("DataContext.CallContactCommand")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(Window)
                    }
                });
                // An empty Binding passes the whole DataContext, the contact itself, as the
                // command parameter.
                button.Bind(Button.CommandParameterProperty, new Binding());

                var buttonText = new TextBlock();
                button.Content = buttonText;
                // StringFormat places the bound Number after the prefix, so a Number of 2045 shows
                // as Ligar, two spaces, then 2045.
                buttonText.Bind(TextBlock.TextProperty, new Binding("Number") { StringFormat = "Ligar  {0}" });

                return root;
            }
        }
    }
}
