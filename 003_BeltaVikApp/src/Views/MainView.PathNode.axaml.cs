/*
 * Part of MainView: a tap handler that runs the view model's QR command, plus code that builds one
 * hop section of a route diagram as a control tree. The tree has a connector row of wires and
 * labels above a row holding a circular node button and its title and detail text. Every binding
 * has no explicit source, so it resolves against whatever DataContext the returned control
 * inherits. Status and running state reach the visuals only as style classes toggled by those
 * bindings.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using BeltaVik.App.ViewModels;
using Path = Avalonia.Controls.Shapes.Path;

namespace BeltaVik.App.Views;

public partial class MainView : UserControl
{
    private async void OnCapsuleTap(object? sender, TappedEventArgs e)
    {
        // If the DataContext is not a MainViewModel, the tap is left unhandled and keeps bubbling.
        if (DataContext is not MainViewModel vm) return;
        // Marked handled before the await, so parents see it as handled as soon as the handler
        // yields.
        e.Handled = true;
        await vm.ShowQrCommand.ExecuteAsync(null);
    }

    private Control BuildHopSection()
    {
        var root = new StackPanel();

        var linkRow = new Grid
        {
            MinHeight = 62,
            Margin = new Thickness(45, 0, 45, 0)
        };
        linkRow.Bind(Visual.IsVisibleProperty, new Binding("ShowConnector"));
        // The same name serves as both the geometry resource key and the visibility binding path.
        // Each direction gets a base wire that can light and a packets overlay that cannot.
        linkRow.Children.Add(CreateWire("WireToEnd", "WireToEnd", "wire", true));
        linkRow.Children.Add(CreateWire("WireToStart", "WireToStart", "wire", true));
        linkRow.Children.Add(CreateWire("WireToEnd", "WireToEnd", "packets", false));
        linkRow.Children.Add(CreateWire("WireToStart", "WireToStart", "packets", false));

        var labels = new StackPanel
        {
            Spacing = 6,
            Margin = new Thickness(0, 12, 0, 12),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        var linkTag = new Border();
        linkTag.Classes.Add("linkTag");
        linkTag.Bind(Visual.IsVisibleProperty, new Binding("ShowLink"));

        var linkTagContent = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6
        };

        var linkIcon = new Path();
        linkIcon.Classes.Add("icon");
        linkIcon.Bind(Path.DataProperty, new Binding("LinkIcon"));
        linkTagContent.Children.Add(new Viewbox { Width = 15, Height = 15, Child = linkIcon });

        var linkLabel = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        linkLabel.Classes.Add("linkLabel");
        linkLabel.Bind(TextBlock.TextProperty, new Binding("LinkLabel"));
        linkTagContent.Children.Add(linkLabel);

        linkTag.Child = linkTagContent;
        labels.Children.Add(linkTag);

        var badges = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(BuildRouteHopsStackPanel),
            ItemTemplate = new FuncDataTemplate<string>((badge, _) => BuildRouteHopTag())
        };
        badges.Bind(ItemsControl.ItemsSourceProperty, new Binding("Hops"));
        badges.Bind(Visual.IsVisibleProperty, new Binding("ShowHops"));
        labels.Children.Add(badges);

        // Added last, so the labels draw over the wires.
        linkRow.Children.Add(labels);
        root.Children.Add(linkRow);

        var hopRow = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };

        var hop = new Button();
        // The node button is placed in a column chosen by the item, leaving column 1 for the text.
        hop.Bind(Grid.ColumnProperty, new Binding("ArtColumn"));
        hop.Classes.Add("hop");
        hop.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));
        hop.Bind(AutomationProperties.NameProperty, new Binding("Title"));

        var node = new Grid { Width = 90, Height = 90 };
        node.Classes.Add("node");
        node.BindClass("lit", new Binding("IsLit"), null);

        // A margin of -18 makes the aura overflow the 90px node by 18px on each side, giving a
        // 126px glow.
        var aura = new Ellipse { Margin = new Thickness(-18) };
        aura.Classes.Add("aura");
        // The aura, burst and node disc share good, caution and bad classes; only the disc and art
        // also get unknown.
        BindStatus(aura, false);
        node.Children.Add(aura);

        var pulse = new Ellipse { Width = 90, Height = 90 };
        pulse.Classes.Add("pulse");
        pulse.Bind(Visual.IsVisibleProperty, new Binding("IsRunning"));
        node.Children.Add(pulse);

        var disc = new Ellipse { Width = 90, Height = 90 };
        disc.Classes.Add("disc");
        BindStatus(disc, true);
        node.Children.Add(disc);

        var gloss = new Ellipse { Margin = new Thickness(5) };
        gloss.Classes.Add("gloss");
        node.Children.Add(gloss);

        // FindResource with `as` yields null if the key is missing or is not a Geometry, leaving
        // the orbit blank rather than throwing.
        var spinner = new Path { Data = this.FindResource("ArtNodeOrbit") as Geometry };
        spinner.Classes.Add("spinner");
        spinner.Bind(Visual.IsVisibleProperty, new Binding("IsRunning"));
        node.Children.Add(spinner);

        var burst = new Ellipse { Width = 90, Height = 90 };
        burst.Classes.Add("burst");
        BindStatus(burst, false);
        node.Children.Add(burst);

        // The 48px art grid sits in a 58px Viewbox, so it is scaled up by about 1.21.
        var art = new Grid { Width = 48, Height = 48 };
        art.Classes.Add("art");
        art.BindClass("running", new Binding("IsRunning"), null);
        BindStatus(art, true);
        // The base layer comes first and the beat layers stack over it in order. The b1, b2, b3
        // and spin classes let styles animate each layer separately.
        art.Children.Add(CreateArt("ArtBase"));
        art.Children.Add(CreateArt("ArtBeat1", "beat", "b1"));
        art.Children.Add(CreateArt("ArtBeat2", "beat", "b2"));
        art.Children.Add(CreateArt("ArtBeat3", "beat", "b3"));
        art.Children.Add(CreateArt("ArtSpin", "beat", "spin"));
        node.Children.Add(new Viewbox { Width = 58, Height = 58, Child = art });

        hop.Content = node;
        hopRow.Children.Add(hop);

        var hopText = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(16, 0, 16, 0),
            Spacing = 4
        };
        Grid.SetColumn(hopText, 1);
        hopText.Classes.Add("hopText");
        hopText.BindClass("lit", new Binding("IsLit"), null);

        var hopTitle = new TextBlock();
        hopTitle.Classes.Add("hopTitle");
        hopTitle.Bind(TextBlock.TextProperty, new Binding("Title"));
        // TextSide drives alignment for both title and detail, so they stay aligned together.
        hopTitle.Bind(TextBlock.TextAlignmentProperty, new Binding("TextSide"));
        hopText.Children.Add(hopTitle);

        var hopDetail = new TextBlock();
        hopDetail.Classes.Add("hopDetail");
        hopDetail.Bind(TextBlock.TextProperty, new Binding("DetailsFormatted"));
        hopDetail.Bind(TextBlock.TextAlignmentProperty, new Binding("TextSide"));
        hopDetail.Bind(Visual.IsVisibleProperty, new Binding("ShowDetails"));
        hopText.Children.Add(hopDetail);

        hopRow.Children.Add(hopText);
        root.Children.Add(hopRow);

        return root;
    }

    private Path CreateWire(string geometryKey, string visibleWhen, string kind, bool canLight)
    {
        // visibleWhen is taken as a binding path, not a value. The flowing class follows IsRunning
        // on every wire.
        var wire = new Path { Data = this.FindResource(geometryKey) as Geometry };
        wire.Bind(Visual.IsVisibleProperty, new Binding(visibleWhen));
        wire.Classes.Add(kind);
        wire.BindClass("flowing", new Binding("IsRunning"), null);
        // Only wires built with canLight true follow IsLit.
        if (canLight)
            wire.BindClass("lit", new Binding("IsLit"), null);
        return wire;
    }

    private static void BindStatus(StyledElement element, bool includeUnknown)
    {
        // Each flag toggles its own class independently, so if the bound values overlap, several
        // status classes can be set at once.
        element.BindClass("good", new Binding("IsGood"), null);
        element.BindClass("caution", new Binding("IsCaution"), null);
        element.BindClass("bad", new Binding("IsBad"), null);
        if (includeUnknown)
            element.BindClass("unknown", new Binding("IsUnknown"), null);
    }

    private static Path CreateArt(string geometryPath, params string[] classes)
    {
        // Every art path carries the shared art class plus any extras given, in order. With no
        // extras, as for ArtBase, it gets art alone.
        var art = new Path();
        art.Classes.Add("art");
        foreach (var cls in classes)
            art.Classes.Add(cls);
        // The geometry comes from a bound view-model property, not a resource lookup. The art can
        // therefore change per item at runtime.
        art.Bind(Path.DataProperty, new Binding(geometryPath));
        return art;
    }
}
