/*
 * Builds, in code, the visual for one contact list entry: a Panel holding a section header band
 * that shows a letter, and a contact row with an avatar, a three-part name and a "me" badge. Every
 * binding is resolved against the entry's DataContext. Colours come from resource observables, so
 * they follow resource changes. A pointer press on the row goes to OnContactPointerPressed.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace Contacts.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Builds one reusable item for both list entry kinds; the two layers share a Panel and
        /// IsHeader / IsItem bindings decide which one shows, so a bound item should
        /// set exactly one of them.
        /// </summary>
        private Control BuildContactRowTemplate()
        {
            // A Panel places all its children in the same cell, so the header and the row overlap
            // and only the visibility bindings keep them apart.
            var root = new Panel();

            // The negative horizontal margin lets the band reach 10 px past the cell's left and
            // right edges.
            var sectionHeader = new Border
            {
                Margin = new Thickness(-10, 6, -10, 2),
                Padding = new Thickness(12, 2, 12, 2),
                CornerRadius = new CornerRadius(4)
            };
            sectionHeader.Bind(IsVisibleProperty, new Binding("IsHeader"));
            // The resource observable supplies the current SectionBackground value and updates the
            // brush if that resource changes.
            sectionHeader.Bind(Border.BackgroundProperty, sectionHeader.GetResourceObservable("SectionBackground"));

            var sectionTitle = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                FontSize = 12
            };
            sectionTitle.Bind(TextBlock.TextProperty, new Binding("Letter"));
            sectionTitle.Bind(TextBlock.ForegroundProperty, sectionTitle.GetResourceObservable("SectionForeground"));
            sectionHeader.Child = sectionTitle;
            root.Children.Add(sectionHeader);

            // Auto columns fit the avatar and badge, and the star column gives the name the rest
            // of the width, so a long name is trimmed. The transparent background makes gaps
            // between cells hit-testable.
            var row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Background = Brushes.Transparent
            };
            row.Bind(IsVisibleProperty, new Binding("IsItem"));
            row.Classes.Add("contactRow");
            // Direct plus Bubble catches presses on the grid itself and presses bubbling up from
            // the avatar, name or badge.
            row.AddHandler(PointerPressedEvent,
                new EventHandler<PointerPressedEventArgs>(OnContactPointerPressed),
                RoutingStrategies.Direct | RoutingStrategies.Bubble);

            var avatar = new Avatar
            {
                Diameter = 28,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0)
            };
            // Fallback values apply when the Item path cannot be resolved, as on header entries.
            avatar.Bind(Avatar.PhotoProperty, new Binding("Item.Thumbnail") { FallbackValue = null });
            avatar.Bind(Avatar.InitialsProperty, new Binding("Item.Initials") { FallbackValue = "" });
            row.Children.Add(avatar);

            var name = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                FontSize = 13.5
            };
            Grid.SetColumn(name, 1);
            name.Classes.Add("name");

            // The shown name is NameStart, NameBold and NameEnd joined, and only the middle run is
            // semibold.
            var leadRun = new Run();
            leadRun.Bind(Run.TextProperty, new Binding("Item.NameStart") { FallbackValue = "" });
            name.Inlines!.Add(leadRun);

            var emphasisRun = new Run { FontWeight = FontWeight.SemiBold };
            emphasisRun.Bind(Run.TextProperty, new Binding("Item.NameBold") { FallbackValue = "" });
            name.Inlines!.Add(emphasisRun);

            var tailRun = new Run();
            tailRun.Bind(Run.TextProperty, new Binding("Item.NameEnd") { FallbackValue = "" });
            name.Inlines!.Add(tailRun);

            row.Children.Add(name);

            var meBadge = new Border
            {
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(7, 1, 7, 1),
                Margin = new Thickness(6, 0, 2, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(meBadge, 2);
            // With no resolvable IsMe, the fallback false keeps the badge hidden.
            meBadge.Bind(IsVisibleProperty, new Binding("Item.IsMe") { FallbackValue = false });
            meBadge.Bind(Border.BackgroundProperty, meBadge.GetResourceObservable("SectionBackground"));
            ToolTip.SetTip(meBadge, "My Card");

            var meText = new TextBlock
            {
                Text = "me",
                FontSize = 11,
                FontWeight = FontWeight.SemiBold
            };
            meText.Bind(TextBlock.ForegroundProperty, meText.GetResourceObservable("SectionForeground"));
            meBadge.Child = meText;
            row.Children.Add(meBadge);

            root.Children.Add(row);

            return root;
        }
    }
}
