using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
namespace PrireTra.Desktop.Views
{
    public partial class MainWindow : global::Avalonia.Controls.Window
    {
        static void InitializeComponent(MainWindow __that)
        {
            if (rootBuilder is not null)
            {
                rootBuilder(__that);
                return;
            }
            df(global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.CreateRootServiceProviderV3(null), __that);
        }
        private partial class MainWindowViewBuilder
        {
            public static object Build2(global::System.IServiceProvider serviceProvider)
            {
                var root = new Border();
                root.Background = new ImmutableSolidColorBrush(4278853682);
                root.BorderBrush = new ImmutableSolidColorBrush(4279976537);
                root.BorderThickness = new Thickness(1, 1, 1, 1);
                root.CornerRadius = new CornerRadius(14, 14, 14, 14);
                root.Padding = new Thickness(15, 15, 15, 15);
                root.Margin = new Thickness(0, 0, 0, 10);

                var grid = new Grid();
                root.Child = grid;
                var columns = new ColumnDefinitions();
                columns.Capacity = 3;
                // The badge and button take their own width, and the details column takes what is
                // left. Long text squeezes the middle, not the button.
                columns.Add(new ColumnDefinition(0, GridUnitType.Auto));
                columns.Add(new ColumnDefinition(1, GridUnitType.Star));
                columns.Add(new ColumnDefinition(0, GridUnitType.Auto));
                grid.ColumnDefinitions = columns;

                var avatar = new Border();
                grid.Children.Add(avatar);
                avatar.Width = 44;
                avatar.Height = 44;
                // A radius of 22 is half the 44 width and height, so the badge draws as a circle.
                // Change these together.
                avatar.CornerRadius = new CornerRadius(22, 22, 22, 22);
                // Color, Initials, Name and Department resolve against the DataContext, the
                // quick contact inherited from wherever the returned Border is placed.
                avatar.Bind(Border.BackgroundProperty, new Binding("Color"));

                var avatarText = new TextBlock();
                avatar.Child = avatarText;
                avatarText.Bind(TextBlock.TextProperty, new Binding("Initials"));
                avatarText.Foreground = new ImmutableSolidColorBrush(4278456860);
                avatarText.FontWeight = FontWeight.Bold;
                avatarText.HorizontalAlignment = HorizontalAlignment.Center;
                avatarText.VerticalAlignment = VerticalAlignment.Center;

                var details = new StackPanel();
                grid.Children.Add(details);
                Grid.SetColumn(details, 1);
                details.Margin = new Thickness(13, 0, 13, 0);
                details.VerticalAlignment = VerticalAlignment.Center;

                var message = new TextBlock();
                details.Children.Add(message);
                message.Bind(TextBlock.TextProperty, new Binding("Name"));
                message.FontWeight = FontWeight.SemiBold;

                var subMessage = new TextBlock();
                details.Children.Add(subMessage);
                subMessage.Bind(TextBlock.TextProperty, new Binding("Department"));
                subMessage.Foreground = new ImmutableSolidColorBrush(4286487726);
                subMessage.FontSize = 11;

                var button = new Button();
                grid.Children.Add(button);
                Grid.SetColumn(button, 2);
                // The "success" class only gives styles a selector. Its look comes from whichever
                // style targets it.
                button.Classes.Add("success");
                // The command lives on the window's DataContext rather than on the entry, so the
                // binding walks up to the nearest Window ancestor. Until the entry sits under a
                // window, the command stays unresolved.
                button.Bind(Button.CommandProperty, new Binding("DataContext.CallContactCommand")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(Window)
                    }
                });
                // An empty binding passes the entry's own DataContext, so the command receives the
                // whole entry.
                button.Bind(Button.CommandParameterProperty, new Binding());

                var buttonText = new TextBlock();
                button.Content = buttonText;
                buttonText.Bind(TextBlock.TextProperty, new Binding("Number") { StringFormat = "Ligar  {0}" });

                return root;
            }
        }
    }
}
