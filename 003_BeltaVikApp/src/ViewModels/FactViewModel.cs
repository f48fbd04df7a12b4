using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BeltaVik.App.Services;
using BeltaVik.Core.Checks;

namespace BeltaVik.App.ViewModels;

public partial class FactViewModel : ObservableObject
{
    private readonly Fact _fact;
    private readonly CheckId _card;
    private readonly Action<string> _open;

    public FactViewModel(Fact fact, CheckId card, Action<string> open)
    {
        _fact = fact;
        _card = card;
        _open = open;
    }

    // Naming a single one of them would still leave the rest anonymous.
    public string AutomationId =>
        "fact-" + _card.ToString().ToLowerInvariant() + "-" + _fact.Label;

    public string CopyAutomationId => AutomationId + "-copy";

    public string CopyText => _fact.Text;

    // Only a plain thing worth reading out, and never one given twice: a
    // card's own link carries its value already.
    public bool ShowCopy =>
        _fact.Text is not null
        && _fact.Link is null
        && Copyable.Contains(_fact.Label);

    public string Label => Localizer.Instance[_fact.Label];

    // A plain label always had a value next to it; a kind given only by a
    // link does not, and relabelling that link would say nothing new.
    public string Value => Texts.Value(_fact);

    public string Source => Texts.Source(_fact);

    // A fact that means something opens it; one that does not shows nothing.
    public bool ShowLink => _fact.Link is not null;

    public bool ShowSource => ShowLink
                             && Source.Length > 0;

    // Bare rather than under a relabelled value: the address is the thing.
    public bool ShowPlainLink => ShowLink
                                  && Source.Length == 0;

    // What could not be checked says so, in place of a value that is not
    // there, rather than sitting under the next thing that was.
    public bool ShowNote => !ShowLink
                            && _fact.Basis is not null;

    public bool ShowValue => (!ShowPlainLink) && (!ShowCopy);

    [RelayCommand]
    private void Open() => _open(_fact.Link!);

    // The bare things a reader might actually take somewhere or pass on; a
    // technical label, source, or basis never gets an icon out of being a
    // string.
    private static readonly HashSet<string> Copyable =
    [
        // Bare rather than under a name that already says what was asked:
        // "documentation" above a copy icon and the address it copies read
        // as two separate lines.
        "FactPublicV4",
        "FactPublicV6",

        "FactLocalAddress",
        "FactLocalIpv6",
        "FactLocalPort",
        "FactGateway",
        "FactRouterWan",
        "FactRouter",
        "FactDns",

        "FactNetwork",
        "FactNetworkIpv6",
        "FactBlock",
        "FactBlockIpv6",
        "FactReverseName",

        "FactRedirectedTo",

        "FactStunFirst",
        "FactStunSecond",

        "FactRoute",
        "FactRouteBack",
    ];
}
