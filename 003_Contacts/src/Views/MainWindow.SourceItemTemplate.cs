/*
 * Builds, in code, the visual tree for one item in the sources list, which shows either a group
 * header or a selectable source row. Both layouts sit stacked in a single Panel, and the bound
 * IsHeader and IsRow flags decide which one is visible. The header shows the item's Title, plus
 * sync and error indicators taken from Account. The row shows an accent bar, an icon, the Title
 * and the Count. Theme brushes are read through resource observables, so they update when the
 * resources change.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Path = Avalonia.Controls.Shapes.Path;

namespace Contacts.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// All bindings resolve against each item's DataContext, because none is set here. One call
        /// produces one independent tree.
        /// </summary>
        private Control BuildSourceItemTemplate()
        {
            var root = new Panel();

            // Group header row
            var header = new Grid();
            root.Children.Add(header);
            // Both layers always exist. If IsHeader and IsRow were both true, the header and the
            // row would draw on top of each other.
            header.Bind(Visual.IsVisibleProperty, new Binding("IsHeader"));
            header.ColumnDefinitions = new ColumnDefinitions("*,Auto");
            header.Margin = new Thickness(10d, 12d, 8d, 2d);
            // A null fallback means no tooltip appears when Account is null or has no Error.
            header.Bind(ToolTip.TipProperty, new Binding("Account.Error") { FallbackValue = null });

            var headerText = new TextBlock();
            header.Children.Add(headerText);
            headerText.Bind(TextBlock.TextProperty, new Binding("Title"));
            headerText.FontSize = 12d;
            headerText.FontWeight = FontWeight.SemiBold;
            // Resolving the resource through an observable picks it up once the control is in the
            // tree, and follows later theme changes.
            headerText.Bind(TextBlock.ForegroundProperty, headerText.GetResourceObservable("SubtleForeground"));
            headerText.TextTrimming = TextTrimming.CharacterEllipsis;

            var headerIndicators = new StackPanel();
            header.Children.Add(headerIndicators);
            // Column 1 is Auto-sized, so the indicators take only the width they need. The title's
            // star column gets the rest and trims with an ellipsis.
            Grid.SetColumn(headerIndicators, 1);
            headerIndicators.Orientation = Orientation.Horizontal;
            headerIndicators.Spacing = 4d;

            var busyIndicator = new ProgressBar();
            headerIndicators.Children.Add(busyIndicator);
            busyIndicator.IsIndeterminate = true;
            // The false fallback hides the bar for headers that have no Account.
            busyIndicator.Bind(Visual.IsVisibleProperty, new Binding("Account.IsSyncing") { FallbackValue = false });
            busyIndicator.Width = 24d;
            busyIndicator.MinWidth = 24d;
            busyIndicator.Height = 3d;
            // Setting the minimum sizes as well keeps a larger minimum from a style from
            // overriding the 24 by 3 size.
            busyIndicator.MinHeight = 3d;
            busyIndicator.VerticalAlignment = VerticalAlignment.Center;

            var errorIcon = new Path();
            headerIndicators.Children.Add(errorIcon);
            errorIcon.Classes.Add("icon");
            errorIcon.Classes.Add("tiny");
            errorIcon.Data = Geometry.Parse("M12,3 L22,20 L2,20 Z M12,9.5 L12,14 M12,17 L12,17.2");
            errorIcon.Bind(Visual.IsVisibleProperty, new Binding("Account.HasError") { FallbackValue = false });
            errorIcon.Bind(Shape.StrokeProperty, errorIcon.GetResourceObservable("ErrorForeground"));

            // Source row
            var sourceRow = new Grid();
            root.Children.Add(sourceRow);
            sourceRow.Bind(Visual.IsVisibleProperty, new Binding("IsRow"));
            // The 3-pixel column holds the accent indicator, the star column holds the icon and
            // name, and the Auto column fits the count.
            sourceRow.ColumnDefinitions = new ColumnDefinitions("3,*,Auto");
            sourceRow.Classes.Add("sourceRow");
            // A transparent background, unlike a null one, makes the whole row hit-testable,
            // including its empty space.
            sourceRow.Background = Brushes.Transparent;

            var indicator = new Border();
            sourceRow.Children.Add(indicator);
            Grid.SetColumn(indicator, 0);
            indicator.Classes.Add("indicator");
            indicator.Width = 3d;
            indicator.Height = 16d;
            indicator.CornerRadius = new CornerRadius(2d);
            indicator.Bind(Border.BackgroundProperty, indicator.GetResourceObservable("BrandBrush"));

            var sourceContent = new StackPanel();
            sourceRow.Children.Add(sourceContent);
            Grid.SetColumn(sourceContent, 1);
            sourceContent.Orientation = Orientation.Horizontal;
            sourceContent.Spacing = 10d;
            // Indent must resolve to a Thickness, and it shifts the icon and name away from the
            // accent bar.
            sourceContent.Bind(Layoutable.MarginProperty, new Binding("Indent"));
            sourceContent.VerticalAlignment = VerticalAlignment.Center;

            var sourceIcon = new Path();
            sourceContent.Children.Add(sourceIcon);
            sourceIcon.Classes.Add("icon");
            sourceIcon.Classes.Add("small");
            sourceIcon.Bind(Path.DataProperty, new Binding("Icon"));
            sourceIcon.Margin = new Thickness(10d, 0d, 0d, 0d);

            var sourceName = new TextBlock();
            sourceContent.Children.Add(sourceName);
            sourceName.Classes.Add("navLabel");
            sourceName.Bind(TextBlock.TextProperty, new Binding("Title"));
            sourceName.VerticalAlignment = VerticalAlignment.Center;
            sourceName.FontSize = 13.5d;
            sourceName.TextTrimming = TextTrimming.CharacterEllipsis;

            var sourceDetail = new TextBlock();
            sourceRow.Children.Add(sourceDetail);
            Grid.SetColumn(sourceDetail, 2);
            sourceDetail.Classes.Add("muted");
            sourceDetail.Bind(TextBlock.TextProperty, new Binding("Count"));
            sourceDetail.VerticalAlignment = VerticalAlignment.Center;
            sourceDetail.Margin = new Thickness(8d, 0d, 6d, 0d);

            return root;
        }
    }
}
