/*
 * Presents one use case and its finding, where a null finding means the check has not finished
 * yet. The verdict, reason and advice are localization keys resolved when read, with the reason
 * and advice formatted using the finding's arguments. Boolean flags let the view pick one styling
 * per verdict.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using BeltaVik.App.Services;
using BeltaVik.Core.Checks;

namespace BeltaVik.App.ViewModels;

/// <summary>One use, its icon and its verdict.</summary>
public partial class UseViewModel : ObservableObject
{
    public UseViewModel(UseId id, UseFinding? use)
    {
        Id = id;
        Use = use;
    }

    private UseId Id { get; }

    private UseFinding? Use { get; }

    public string AutomationId => "use-" + Id.ToString().ToLowerInvariant();

    /// <summary>
    /// Any UseId not listed falls back to "IconMail". The result is null when the resource is
    /// missing or is not a Geometry.
    /// </summary>
    public Geometry? Icon => Application.Current?.FindResource(Id switch { UseId.Website => "IconGlobe", UseId.RemoteAccess => "IconHouse", UseId.Files => "IconImages", UseId.GameServer => "IconGamepad2", UseId.Fediverse => "IconRss", _ => "IconMail" }) as Geometry;

    public string Title => Localizer.Instance["Use" + Id];

    /// <summary>
    /// Shows the "OutcomeRunning" text while no finding exists. Otherwise it looks up the verdict
    /// name prefixed by "Verdict".
    /// </summary>
    public string VerdictFormatted => Localizer.Instance[Use is null ? "OutcomeRunning" : "Verdict" + Use.Verdict];

    /// <summary>
    /// Reason holds a format key, and the finding's Args fill its placeholders after being boxed to
    /// an object array.
    /// </summary>
    public string Reason => Use?.Reason is null ? "" : Localizer.Instance.Format(Use.Reason, Use.Args.Cast<object>().ToArray());

    public string Advice => Use?.Advice is null ? "" : Localizer.Instance.Format(Use.Advice, Use.Args.Cast<object>().ToArray());

    /// <summary>
    /// All four verdict flags stay false while pending, because each compares against a null
    /// finding.
    /// </summary>
    public bool IsPending => Use is null;

    public bool ShowReason => Use?.Reason is not null;

    public bool ShowAdvice => Use?.Advice is not null;

    public bool IsGood => Use?.Verdict == UseVerdict.Possible;

    public bool IsCaution => Use?.Verdict == UseVerdict.Workaround;

    public bool IsBad => Use?.Verdict == UseVerdict.NotPossible;

    public bool IsUnknown => Use?.Verdict == UseVerdict.CannotTell;

    public void Refresh() => OnPropertyChanged(string.Empty);
}
