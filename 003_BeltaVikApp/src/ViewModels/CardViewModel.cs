using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using BeltaVik.App.Services;
using BeltaVik.Core.Checks;

namespace BeltaVik.App.ViewModels;

/// <summary>One card in the diagnostic list: a check with its verdict and its details.</summary>
public partial class CardViewModel(CheckId id, System.Action<string> open) : ObservableObject
{
    private readonly System.Action<string> open = open;
    public CheckId Id { get; } = id;

    /// <summary>Automation id for the whole row, so UI tests can find any check by name.</summary>
    public string AutomationId => "card-" + Id.ToString().ToLowerInvariant();

    /// <summary>Automation id for the card's explanation.</summary>
    public string ExplainAutomationId => "explain-" + Id.ToString().ToLowerInvariant();

    /// <summary>The card icon, one geometry resource per check kind.</summary>
    public Geometry? Icon => Avalonia.Application.Current?.FindResource(
        Id switch
        {
            CheckId.Online => "IconGlobe",
            CheckId.Connection => "IconNetwork",
            CheckId.Addresses => "IconMapPin",
            CheckId.Provider => "IconBuilding2",
            CheckId.Router => "IconRouter",
            CheckId.Nat => "IconLayers",
            CheckId.Behaviour => "IconRadioTower",
            CheckId.Reach => "IconShieldCheck",
            CheckId.Mail => "IconMail",
            CheckId.Dns => "IconRoute",
            CheckId.Speed => "IconGauge",
            CheckId.Device => "IconCpu",
            _ => "IconHistory",
        }) as Geometry;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Outcome), nameof(Summary), nameof(Facts),
        nameof(OutcomeFormatted), nameof(ShowRunning), nameof(ShowSettled), nameof(IsWaiting),
        nameof(IsGood), nameof(IsCaution), nameof(IsBad), nameof(IsUnknown), nameof(IsInfo))]
    public partial Finding? Finding { get; set; }

    public Outcome Outcome => Finding?.Outcome ?? default;
    public bool IsWaiting => Finding is null;

    [ObservableProperty]
    public partial bool IsExpanded { get; set; }

    public string Title => Localizer.Instance[$"Card{Id}"];

    public string Summary => Finding is { } f
        ? Texts.Summary(f)
        : Localizer.Instance[$"Waiting{Id}"];

    /// <summary>The card's explanation, translated.</summary>
    public string Explain => Localizer.Instance[$"Explain{Id}"];

    /// <summary>The verdict, translated.</summary>
    public string OutcomeFormatted => Localizer.Instance[$"Outcome{Outcome}"];

    public IReadOnlyList<FactViewModel> Facts =>
        Finding?.Facts.Select(f => new FactViewModel(f, Id, open)).ToList() ?? [];

    /// <summary>The spinner shows while the check is still running; the settled verdict once it isn't.</summary>
    public bool ShowRunning => Outcome == Outcome.Running;
    public bool ShowSettled => !ShowRunning;
    public bool IsGood => Outcome == Outcome.Good;
    public bool IsCaution => Outcome == Outcome.Caution;
    public bool IsBad => Outcome == Outcome.Bad;
    public bool IsUnknown => Outcome == Outcome.Unknown;
    public bool IsInfo => Outcome == Outcome.Info;

    public void Refresh() => OnPropertyChanged(string.Empty);
}
