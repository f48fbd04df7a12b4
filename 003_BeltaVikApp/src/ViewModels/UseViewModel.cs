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
        Id_ = id;
        Use_ = use;
    }

    private UseId Id_ { get; }

    private UseFinding? Use_ { get; }

    public string AutomationId => "use-" + Id_.ToString().ToLowerInvariant();

    public Geometry? Icon => Application.Current?.FindResource(Id_ switch { UseId.Website => "IconGlobe", UseId.RemoteAccess => "IconHouse", UseId.Files => "IconImages", UseId.GameServer => "IconGamepad2", UseId.Fediverse => "IconRss", _ => "IconMail" }) as Geometry;

    public string Title => Localizer.Instance["Use" + Id_];

    public string VerdictFormatted => Localizer.Instance[Use_ is null ? "OutcomeRunning" : "Verdict" + Use_.Verdict];

    public string Reason => Use_?.Reason is null ? "" : Localizer.Instance.Format(Use_.Reason, Use_.Args.Cast<object>().ToArray());

    public string Advice => Use_?.Advice is null ? "" : Localizer.Instance.Format(Use_.Advice, Use_.Args.Cast<object>().ToArray());

    public bool IsPending => Use_ is null;

    public bool ShowReason => Use_?.Reason is not null;

    public bool ShowAdvice => Use_?.Advice is not null;

    public bool IsGood => Use_?.Verdict == UseVerdict.Possible;

    public bool IsCaution => Use_?.Verdict == UseVerdict.Workaround;

    public bool IsBad => Use_?.Verdict == UseVerdict.NotPossible;

    public bool IsUnknown => Use_?.Verdict == UseVerdict.CannotTell;

    public void Refresh() => OnPropertyChanged(string.Empty);
}
