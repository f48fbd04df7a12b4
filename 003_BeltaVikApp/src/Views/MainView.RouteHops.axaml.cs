using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Path = Avalonia.Controls.Shapes.Path;

namespace BeltaVik.App.Views;

public partial class MainView : UserControl
{
    /// <summary>
    /// Items panel that stacks the route hops with a small gap.
    /// </summary>
    private Panel BuildRouteHopsStackPanel()
    {
        return new StackPanel { Spacing = 6 };
    }

    /// <summary>
    /// A single hop tag: router glyph followed by the hop's label.
    /// </summary>
    private Control BuildRouteHopTag()
    {
        var icon = new Path();
        icon.Classes.Add("icon");
        icon.Data = this.FindResource("IconRouter") as Geometry;

        var iconBox = new Viewbox
        {
            Width = 13,
            Height = 13,
            Child = icon
        };

        var label = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        label.Classes.Add("linkLabel");
        label.Bind(TextBlock.TextProperty, new Binding());

        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6
        };
        content.Children.Add(iconBox);
        content.Children.Add(label);

        var tag = new Border { Child = content };
        tag.Classes.Add("linkTag");
        tag.Classes.Add("hop");
        return tag;
    }

    /// <summary>
    /// Items panel that wraps the route hops, centred, with a bound item width.
    /// </summary>
    private Panel BuildRouteHopsWrapPanel()
    {
        var panel = new WrapPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center
        };
        panel.Bind(WrapPanel.ItemWidthProperty, new Binding("HopItemWidth"));
        return panel;
    }
}
