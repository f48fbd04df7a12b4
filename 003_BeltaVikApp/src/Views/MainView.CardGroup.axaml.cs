/*
 * Builds the visual tree for one card group in code: a header row with a round status badge, a
 * bound title and a horizontal rule, then an items control listing the group's cards. Every
 * binding is a path relative to the inherited data context, so the returned control shows
 * whichever group object it is given. The badge's disc and art grid get status classes from four
 * boolean properties, and the art is layered from five bound geometries for styles to colour and
 * animate.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Path = Avalonia.Controls.Shapes.Path;

namespace BeltaVik.App.Views;

public partial class MainView : UserControl
{
    private Control BuildGroup()
    {
        var root = new StackPanel
        {
            Spacing = 2,
            Margin = new Thickness(0, 16, 0, 0)
        };

        // Badge and title columns size to their content, and the star column lets the rule fill
        // the remaining width.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*"),
            Margin = new Thickness(16, 0, 16, 0)
        };
        root.Children.Add(header);

        var badge = new Grid { Width = 46, Height = 46 };
        header.Children.Add(badge);

        var disc = new Ellipse { Width = 46, Height = 46 };
        disc.Classes.Add("disc");
        disc.Classes.Add("thin");
        BindStatusClasses(disc);
        badge.Children.Add(disc);

        // The 48-unit art grid is scaled down into this 30-unit box, so the geometries can be
        // drawn at one fixed size.
        var iconBox = new Viewbox { Width = 30, Height = 30 };
        badge.Children.Add(iconBox);

        var art = new Grid { Width = 48, Height = 48 };
        art.Classes.Add("art");
        BindStatusClasses(art);
        iconBox.Child = art;

        AddArtPath(art, "ArtBase", "art");
        AddArtPath(art, "ArtBeat1", "art", "beat", "b1");
        AddArtPath(art, "ArtBeat2", "art", "beat", "b2");
        AddArtPath(art, "ArtBeat3", "art", "beat", "b3");
        AddArtPath(art, "ArtSpin", "art", "beat", "spin");

        var title = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 12, 0)
        };
        Grid.SetColumn(title, 1);
        title.Classes.Add("groupTitle");
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        header.Children.Add(title);

        var rule = new Rectangle { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(rule, 2);
        rule.Classes.Add("rule");
        header.Children.Add(rule);

        // The as-cast leaves ItemTemplate null if the resource is missing or is not a data
        // template.
        var cards = new ItemsControl
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            ItemTemplate = this.FindResource("CardTemplate") as IDataTemplate,
            ItemsPanel = new FuncTemplate<Panel>(BuildCardsPanel)
        };
        cards.Bind(ItemsControl.ItemsSourceProperty, new Binding("Cards"));
        root.Children.Add(cards);

        return root;
    }

    private static void BindStatusClasses(StyledElement element)
    {
        // Each class is set only while its property is true; the four bind independently.
        element.BindClass("good", new Binding("IsGood"), null);
        element.BindClass("caution", new Binding("IsCaution"), null);
        element.BindClass("bad", new Binding("IsBad"), null);
        element.BindClass("unknown", new Binding("IsUnknown"), null);
    }

    /// <summary>
    /// Each call stacks one more Path in the grid, so later layers draw over ArtBase.
    /// </summary>
    private static void AddArtPath(Grid art, string dataPath, params string[] classes)
    {
        var path = new Path();
        foreach (var cssClass in classes)
        {
            path.Classes.Add(cssClass);
        }
        path.Bind(Path.DataProperty, new Binding(dataPath));
        art.Children.Add(path);
    }
}
