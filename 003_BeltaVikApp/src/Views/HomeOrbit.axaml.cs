/*
 * Moves the six service badges around the home mark. The constructor gathers the named Borders,
 * gives each its own ScaleTransform and places them at time zero. After that, every Place call
 * works out each badge's position, size, opacity and draw order from the elapsed seconds alone.
 */
global using Avalonia.Controls;
global using Avalonia.Media;
using Avalonia.Markup.Xaml;

namespace BeltaVik.App.Views;

/// <summary>
/// A hand-built orbit: the home mark in the centre and six service moons circling it on a flat
/// ellipse. Each moon is a Border with a scale transform that shrinks and fades it on the far
/// side of the ring and enlarges it on the near side, so the ring reads as passing behind the
/// centre.
/// </summary>
public partial class HomeOrbit : Animated
{
    /// <summary>
    /// These match the orbit ellipse in the markup: 26 + 268/2 = 160 and 66 + 112/2 = 122.
    /// </summary>
    private const double CenterX = 160, CenterY = 122, RadiusX = 134, RadiusY = 56;
    private const double MoonSize = 48;
    private const double SecondsPerTurn = 40;
    private Border[] moons = null!;


    public HomeOrbit()
    {
        InitializeComponent();
        moons = [Website, RemoteAccess, Files, GameServer, Mail, Fediverse];
        // Scale is driven per-frame; start at a neutral instance per node.
        foreach (var moon in moons) moon.RenderTransform = new ScaleTransform();
        // The transforms must exist first, because Place casts RenderTransform to ScaleTransform.
        Place(0);
    }

    /// <summary>One frame: park every moon on the ellipse at its angle, then dress it for depth.</summary>
    protected override void Place(double seconds)
    {
        var angle = seconds / SecondsPerTurn * 2 * System.Math.PI;
        for (var i = 0; i < moons.Length; i++)
        {
            // Badges sit π/3 apart. The −π/2 puts badge 0 at the top at time 0, where y = 122 − 56
            // = 66 and depth is 0.
            var moonAngle = angle + i * System.Math.PI / 3 - System.Math.PI / 2;
            var depth = (System.Math.Sin(moonAngle) + 1) / 2;       // 0 far side … 1 near side
            var moon = moons[i];
            Canvas.SetLeft(moon, CenterX + RadiusX * System.Math.Cos(moonAngle) - MoonSize / 2);
            Canvas.SetTop(moon, CenterY + RadiusY * System.Math.Sin(moonAngle) - MoonSize / 2);

            // Far nodes shrink and dim, near nodes swell past rest size and come forward.
            // Near nodes are drawn above the centre (ZIndex 5), far nodes below it.
            var scale = (ScaleTransform)moon.RenderTransform!;
            // Scale runs from 0.68 on the far side to 1.10 on the near side.
            scale.ScaleX = scale.ScaleY = 0.68 + 0.42 * depth;
            moon.Opacity = 0.4 + 0.6 * depth;
            // Depth 0.45 means sin(moonAngle) > −0.1, so badges slightly above the midline already draw
            // over the centre.
            moon.ZIndex = depth > 0.45 ? 10 : 1;
        }
    }
}
