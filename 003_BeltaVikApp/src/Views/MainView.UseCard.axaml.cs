/*
 * Builds, in code rather than markup, a status card whose every piece of text, icon and visibility
 * comes from bindings against whatever DataContext the card inherits. Boolean state properties
 * switch style classes on the card, so the look of each verdict lives in styles, not here. A
 * header row, a pending skeleton, reason and advice text stack vertically, and a sweep overlay
 * shares the outer grid cell with them.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace BeltaVik.App.Views
{
    public partial class MainView : UserControl
    {
        /// <summary>
        /// Returns a fresh tree on each call, so each caller gets its own card and nothing is
        /// shared between cards.
        /// </summary>
        private Control BuildUseCard()
        {
            var card = new Border();
            card.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));
            card.Classes.Add("card");
            card.Classes.Add("use");
            // Each class is present only while its bound property is true, so any styling for
            // several true flags at once falls to the styles themselves.
            card.BindClass("pending", new Binding("IsPending"), null);
            card.BindClass("good", new Binding("IsGood"), null);
            card.BindClass("caution", new Binding("IsCaution"), null);
            card.BindClass("bad", new Binding("IsBad"), null);
            card.BindClass("unknown", new Binding("IsUnknown"), null);

            // Content and sweep sit in the same single cell, and the sweep, added later, is drawn
            // on top.
            var layout = new Grid();
            card.Child = layout;

            var content = new StackPanel();
            layout.Children.Add(content);
            content.Spacing = 8.0;

            var header = new Grid();
            content.Children.Add(header);
            // The title column takes the leftover width, so long titles never push the icon or
            // chip out.
            header.ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto");

            var icon = new Avalonia.Controls.Shapes.Path();
            header.Children.Add(icon);
            Grid.SetColumn(icon, 0);
            icon.Classes.Add("icon");
            icon.Bind(Avalonia.Controls.Shapes.Path.DataProperty, new Binding("Icon"));
            icon.VerticalAlignment = VerticalAlignment.Center;

            var title = new TextBlock();
            header.Children.Add(title);
            Grid.SetColumn(title, 1);
            title.Classes.Add("cardTitle");
            title.Bind(TextBlock.TextProperty, new Binding("Title"));

            var chip = new Border();
            header.Children.Add(chip);
            Grid.SetColumn(chip, 2);
            chip.Classes.Add("chip");

            var chipText = new TextBlock();
            chip.Child = chipText;
            chipText.Bind(TextBlock.TextProperty, new Binding("VerdictFormatted"));

            var placeholders = new StackPanel();
            content.Children.Add(placeholders);
            placeholders.Spacing = 8.0;
            // Skeleton bars show only while pending, alongside the sweep.
            placeholders.Bind(Visual.IsVisibleProperty, new Binding("IsPending"));

            var longBar = new Border();
            placeholders.Children.Add(longBar);
            longBar.Classes.Add("skeleton");

            var shortBar = new Border();
            placeholders.Children.Add(shortBar);
            shortBar.Classes.Add("skeleton");
            shortBar.Classes.Add("short");

            var summary = new TextBlock();
            content.Children.Add(summary);
            summary.Classes.Add("summary");
            summary.Bind(TextBlock.TextProperty, new Binding("Reason"));
            summary.Bind(Visual.IsVisibleProperty, new Binding("ShowReason"));

            var body = new TextBlock();
            content.Children.Add(body);
            body.Classes.Add("body");
            body.FontSize = 14.0;
            // The brush is looked up once at build time, and it is null if the resource is missing
            // or not a brush.
            body.Foreground = this.FindResource("TextSoftBrush") as IBrush;
            body.Bind(TextBlock.TextProperty, new Binding("Advice"));
            body.Bind(Visual.IsVisibleProperty, new Binding("ShowAdvice"));

            var sweep = new Border();
            layout.Children.Add(sweep);
            sweep.Classes.Add("sweep");
            sweep.Bind(Visual.IsVisibleProperty, new Binding("IsPending"));

            return card;
        }
    }
}
