/*
 * Exposes one step of a drawn path to the Avalonia view, turning plain settings into bindable
 * text, vector art and layout flags. The caller sets the art name, title, details, hops, link kind
 * and speed, index and outcome, and each change raises notifications for the computed properties
 * that read it. Text comes from Localizer and shapes come from application resources, and both are
 * looked up again on every read. Calling Refresh makes bindings re-read everything after those
 * sources change.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using BeltaVik.App.Services;
using BeltaVik.Core.Checks;

namespace BeltaVik.App.ViewModels;

/// <summary>One node of the path, with its art, state, details and cards.</summary>
public partial class PathNodeViewModel : ObservableObject
{
    public PathNodeViewModel(NodeRole role, string art, string titleKey)
    {
        // Role is fixed for the node's lifetime, so AutomationId never changes.
        Role = role;
        _art = art;
        _titleKey = titleKey;
        // Details and hops start as empty arrays, not null, so ShowDetails, ShowHops and
        // DetailsFormatted can read Count and join safely before anything is assigned.
        _details = Array.Empty<string>();
        _hops = Array.Empty<string>();
        // Cards is created once and has no setter, so views bind to one collection and callers add
        // or remove items in it.
        Cards = new ObservableCollection<CardViewModel>();
    }

    public NodeRole Role { get; }

    /// <summary>
    /// Appends the lower-cased name of the Role value to "path-".
    /// </summary>
    public string AutomationId => "path-" + Role.ToString().ToLowerInvariant();

    /// <summary>Name of the vector art; its parts are looked up as resources.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ArtBase), nameof(ArtBeat1), nameof(ArtBeat2), nameof(ArtBeat3), nameof(ArtSpin)),
     System.Diagnostics.CodeAnalysis.SuppressMessage("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "MVVMTK0045:Use 'ObservablePropertyAttribute' on partial properties", Justification = "Avalonia XAML in this project uses observable source-generated properties.")]
    private string _art;

    /// <summary>
    /// Each art part is found by resource key, for example Art "Modem" gives "ArtModemBase". A
    /// missing part yields null, so that layer is not drawn.
    /// </summary>
    public Geometry? ArtBase => Find("Art" + Art + "Base");

    public Geometry? ArtBeat1 => Find("Art" + Art + "Beat1");

    public Geometry? ArtBeat2 => Find("Art" + Art + "Beat2");

    public Geometry? ArtBeat3 => Find("Art" + Art + "Beat3");

    public Geometry? ArtSpin => Find("Art" + Art + "Spin");

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Title)),
     System.Diagnostics.CodeAnalysis.SuppressMessage("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "MVVMTK0045:Use 'ObservablePropertyAttribute' on partial properties", Justification = "Avalonia XAML in this project uses observable source-generated properties.")]
    private string _titleKey;

    // Shown as it is, never localized.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Title)),
     System.Diagnostics.CodeAnalysis.SuppressMessage("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "MVVMTK0045:Use 'ObservablePropertyAttribute' on partial properties", Justification = "Avalonia XAML in this project uses observable source-generated properties.")]
    private string? _titleText;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(DetailsFormatted), nameof(ShowDetails)),
     System.Diagnostics.CodeAnalysis.SuppressMessage("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "MVVMTK0045:Use 'ObservablePropertyAttribute' on partial properties", Justification = "Avalonia XAML in this project uses observable source-generated properties.")]
    private IReadOnlyList<string> _details;

    /// <summary>
    /// Hops only drives ShowHops here, so a change notifies that flag alone.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowHops)),
     System.Diagnostics.CodeAnalysis.SuppressMessage("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "MVVMTK0045:Use 'ObservablePropertyAttribute' on partial properties", Justification = "Avalonia XAML in this project uses observable source-generated properties.")]
    private IReadOnlyList<string> _hops;

    /// <summary>Localization key of the link kind, shown with its speed.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(LinkLabel), nameof(LinkIcon), nameof(ShowLink)),
     System.Diagnostics.CodeAnalysis.SuppressMessage("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "MVVMTK0045:Use 'ObservablePropertyAttribute' on partial properties", Justification = "Avalonia XAML in this project uses observable source-generated properties.")]
    private string? _linkKey;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(LinkLabel)),
     System.Diagnostics.CodeAnalysis.SuppressMessage("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "MVVMTK0045:Use 'ObservablePropertyAttribute' on partial properties", Justification = "Avalonia XAML in this project uses observable source-generated properties.")]
    private long _linkSpeed;

    /// <summary>The icon of the link kind.</summary>
    public Geometry? LinkIcon => Find(LinkKey switch { "LinkWifi" => "IconWifi", "LinkCable" => "IconCable", "LinkMobile" => "IconSignal", _ => "IconNetwork" });

    /// <summary>
    /// A non-null TitleText takes precedence over the localized TitleKey, even when it is empty.
    /// </summary>
    public string Title => TitleText ?? Localizer.Instance[TitleKey];

    /// <summary>
    /// Gives one detail per line, and an empty string when there are none.
    /// </summary>
    public string DetailsFormatted => string.Join(Environment.NewLine, Details);

    /// <summary>
    /// Returns an empty string without a link. With speed 100, the result is the localized kind,
    /// then " · ", then ValueMbps formatted with 100. A speed of zero or less shows the kind alone.
    /// </summary>
    public string LinkLabel => LinkKey is null ? "" : LinkSpeed > 0 ? Localizer.Instance[LinkKey] + " · " + Localizer.Instance.Format("ValueMbps", LinkSpeed) : Localizer.Instance[LinkKey];

    public bool ShowDetails => Details.Count > 0;

    public bool ShowLink => LinkKey is not null;

    public bool ShowHops => Hops.Count > 0;

    /// <summary>Position of the node on the path; the first one has no connector.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowConnector), nameof(ArtColumn), nameof(TextSide), nameof(WireToEnd), nameof(WireToStart)),
     System.Diagnostics.CodeAnalysis.SuppressMessage("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "MVVMTK0045:Use 'ObservablePropertyAttribute' on partial properties", Justification = "Avalonia XAML in this project uses observable source-generated properties.")]
    private int _index;

    public bool ShowConnector => Index > 0;

    /// <summary>
    /// Nodes alternate sides by index parity. Index 1 puts art in column 2 with end-aligned text
    /// and wires to the end. Index 2 puts art in column 0 with start-aligned text and wires to the
    /// start. Index 0 has neither wire nor connector.
    /// </summary>
    public bool WireToEnd => Index % 2 == 1;

    public bool WireToStart => Index > 0 && Index % 2 == 0;

    public int ArtColumn => Index % 2 == 0 ? 0 : 2;

    public Avalonia.Media.TextAlignment TextSide => Index % 2 == 0 ? Avalonia.Media.TextAlignment.Start : Avalonia.Media.TextAlignment.End;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsLit), nameof(IsRunning), nameof(IsGood), nameof(IsCaution), nameof(IsBad), nameof(IsUnknown)),
     System.Diagnostics.CodeAnalysis.SuppressMessage("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "MVVMTK0045:Use 'ObservablePropertyAttribute' on partial properties", Justification = "Avalonia XAML in this project uses observable source-generated properties.")]
    private Outcome _state;

    /// <summary>
    /// Lit means the check has finished, so Unknown counts as lit along with Good, Info, Caution
    /// and Bad.
    /// </summary>
    public bool IsLit => State is not Outcome.Waiting and not Outcome.Running;

    public bool IsRunning => State == Outcome.Running;

    /// <summary>
    /// Info is shown with the same good styling as Good.
    /// </summary>
    public bool IsGood => State is Outcome.Good or Outcome.Info;

    public bool IsCaution => State == Outcome.Caution;

    public bool IsBad => State == Outcome.Bad;

    public bool IsUnknown => State == Outcome.Unknown;

    public ObservableCollection<CardViewModel> Cards { get; }

    /// <summary>
    /// Passing an empty property name tells bindings that every property changed, so localized text
    /// and resource geometry are fetched again.
    /// </summary>
    public void Refresh() => OnPropertyChanged(string.Empty);

    /// <summary>
    /// Returns null when there is no running application, no resource under the key, or a resource
    /// that is not a Geometry.
    /// </summary>
    private static Geometry? Find(string key) => Application.Current?.FindResource(key) as Geometry;
}
