/*
 * Drives the main screen. It runs the network checks through the runner and posts each finding to
 * the UI thread, where it updates a card and a four-step path diagram of device, router, provider
 * and internet. After a run it offers the optional reachability test and the upload of a share
 * report that the user can later withdraw. `lastRun` is the report that the reach, share, replay
 * and path-hop members all read and extend. `checks` drops callbacks from superseded runs, and
 * `pending` with `Reveal` lights the path nodes in order. A language change re-localizes every
 * child view model and computed text.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input.Platform;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BeltaVik.App.Services;
using BeltaVik.Core.Checks;
using BeltaVik.Core.History;
using BeltaVik.Core.Knowledge;
using BeltaVik.Core.Net;
using BeltaVik.Core.Router;
using BeltaVik.Shared;

namespace BeltaVik.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
    public const string CorrectionsUrl = "https://git.example/project/BeltaVik/issues";
    public const string SourceUrl = "https://git.example/project/BeltaVik";
    /// <summary>
    /// Cards are created in the order `Enum.GetValues` returns, which is the numeric order of the
    /// `CheckId` values.
    /// </summary>
    private static readonly CheckId[] CardOrder = Enum.GetValues<CheckId>();

    private readonly ServerProbe server;
    private readonly CheckRunner runner;
    private readonly KnowledgeBase knowledge;
    private readonly HistoryStore history;
    private readonly IPlatform platform;
    private readonly Reach reach;
    private readonly Leftovers leftovers;
    private readonly Submissions submissions;
    /// <summary>
    /// Holds the report of the latest run or replay. It stays null until then, and the reach, share
    /// and `CanOpenPorts` members do nothing or report false while it is null.
    /// </summary>
    private RunReport? lastRun;
    /// <summary>
    /// Generation counter that each `Check` raises. Posted callbacks compare their captured value,
    /// so a late finding from an older run cannot overwrite the newer one.
    /// </summary>
    private int checks;
    /// <summary>
    /// Set after a successful `Send` so that a late Behaviour finding does not reopen the share
    /// offer. Each `Check` clears it.
    /// </summary>
    private bool sent;
    /// <summary>
    /// Guards `Reveal` so that only one pacing loop runs at a time.
    /// </summary>
    private bool revealing;
    /// <summary>
    /// True only inside `Replay`, so that `Settle` sets node states at once instead of queueing
    /// them for the paced reveal.
    /// </summary>
    private bool instant;
    /// <summary>
    /// Outcomes waiting for `Reveal`, keyed by node. If a node is settled twice before it lights,
    /// the later outcome overwrites the earlier one.
    /// </summary>
    private readonly Dictionary<PathNodeViewModel, Outcome> pending = new();

    public ObservableCollection<UseViewModel> Uses { get; } = new();
    public Geometry AndroidCode { get; } =
        QrCodes.For(Endpoints.Base + Endpoints.Downloads.GET_M_Platform("android"));
    public Geometry DownloadsCode { get; } = QrCodes.For(Endpoints.Base + Endpoints.Downloads.GET_Page);
    public IReadOnlyList<Language> Languages { get; } = Services.Languages.All;
    public ObservableCollection<PathNodeViewModel> Path { get; } = new();

    public MainViewModel(ServerProbe server, CheckRunner runner, KnowledgeBase knowledge,
        HistoryStore history, IPlatform platform, Reach reach, Leftovers leftovers,
        Submissions submissions)
    {
        this.server = server;
        this.runner = runner;
        this.knowledge = knowledge;
        this.history = history;
        this.platform = platform;
        this.reach = reach;
        this.leftovers = leftovers;
        this.submissions = submissions;
        // Each card gets `OpenLink` as its link opener, so card links pass the same https-only
        // check.
        Cards = new(CardOrder.Select(id => new CardViewModel(id, OpenLink)));
        // Seeded from the stored submissions. Each item gets `Unshare` as its withdraw callback.
        Shared = new(submissions.Read().Select(s => new SubmissionViewModel(s, Unshare)));
    }

    public ObservableCollection<SubmissionViewModel> Shared { get; }

    public IClipboard? Clipboard { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanOpenPorts))] private bool askReach;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowShareOffer),
        nameof(ShowSharePreparing))] private bool isReaching;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowShareOffer),
        nameof(ShowSharePreparing))] private bool offerShare;
    [ObservableProperty] private bool showShareSheet;
    [ObservableProperty] private string? sharePreview;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowShareResult),
        nameof(ShowSharePreparing))] private string? shareResult;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowSharedId))] private string? sharedId;
    [ObservableProperty] private bool isSending;
    [ObservableProperty] private bool linkCopied;
    [ObservableProperty] private bool leaving;
    [ObservableProperty] private bool qrShown;
    /// <summary>
    /// Read from settings once, at construction. `Check` writes it back the first time a run
    /// starts.
    /// </summary>
    private bool storySeen = AppSettings.Read().StorySeen;

    public bool StorySeen => storySeen;

    /// <summary>
    /// True only when the router answered some mapping protocol and both the public and the local
    /// IPv4 address are known. A null `lastRun` gives false through the null-conditional.
    /// </summary>
    public bool CanOpenPorts
        => (lastRun?.Router?.AnyAnswer ?? false) && lastRun.PublicV4 != null && lastRun.Local?.LocalV4 != null;

    public bool ShowShareResult => ShareResult != null;
    public bool ShowSharedId => SharedId != null;
    public bool ShowShareOffer => OfferShare && !IsReaching;
    /// <summary>
    /// Shown while results exist and the port-lifetime measurement is explicitly unfinished. A
    /// missing Stun or Ports value gives null, which does not equal false, so the notice stays
    /// hidden.
    /// </summary>
    public bool ShowSharePreparing => HasResults && ShareResult == null && !ShowShareOffer
        && !IsChecking && !IsReaching && lastRun?.Stun?.Ports?.LifetimeDone == false;
    public bool ShowShared => Shared.Count > 0;

    public ObservableCollection<CardViewModel> Cards { get; }
    public ILauncher? Launcher { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(StatusFormatted), nameof(ShowOnline),
        nameof(ShowOffline), nameof(ShowCaptive), nameof(ShowChecking))]
    private Reachability status = Reachability.Unknown;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowDraftNotice), nameof(Flow))]
    private Language selectedLanguage = Localizer.Instance.Language;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CheckFormatted), nameof(ShowSharePreparing))]
    private bool hasResults;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CheckFormatted), nameof(ShowSharePreparing))]
    private bool isChecking;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(UpdateFormatted), nameof(ShowUpdate))]
    private string? latestVersion;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(MapFormatted), nameof(RegistryFormatted))]
    private bool showContacts;
    [ObservableProperty] private bool historyCleared;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CardWidth))] private double availableWidth = 1100;

    /// <summary>
    /// Keeps at least 296 of width after a 32 margin, then fits columns of 360, with at least one.
    /// For example, 1100 gives 1068 usable, 2 columns and a width of 534; 500 gives 468, 1 column
    /// and 468.
    /// </summary>
    public double CardWidth => Math.Max(296, AvailableWidth - 32) is var usable
        && Math.Max(1, (int)(usable / 360)) is var columns ? Math.Floor(usable / columns) : 1100;

    public bool ShowChecking => Status == Reachability.Unknown;
    public bool ShowOnline => Status == Reachability.Online;
    public bool ShowOffline => Status == Reachability.Offline;
    public bool ShowCaptive => Status == Reachability.Captive;
    public bool ShowDraftNotice => SelectedLanguage?.IsDraft == true;
    public bool ShowUpdate => LatestVersion != null;
    public FlowDirection Flow => Localizer.Instance.IsRightToLeft ? FlowDirection.RightToLeft
        : FlowDirection.LeftToRight;

    /// <summary>
    /// Any state other than the three known ones, including Unknown, shows the checking text.
    /// </summary>
    public string StatusFormatted => Localizer.Instance[Status switch
    {
        Reachability.Online => "StatusOnline",
        Reachability.Offline => "StatusOffline",
        Reachability.Captive => "StatusCaptive",
        _ => "StatusChecking"
    }];

    public string CheckFormatted => Localizer.Instance[
        IsChecking ? "Checking" : HasResults ? "CheckAgain" : "CheckStart"];

    public string VersionFormatted => Localizer.Instance.Format("VersionLine", AppVersion.Number);
    public string UpdateFormatted => LatestVersion == null ? ""
        : Localizer.Instance.Format("UpdateAvailable", LatestVersion);
    /// <summary>
    /// Empty while contacts are hidden. Otherwise it names the missing ASN table, or credits it
    /// with its source date in the current culture's short date format.
    /// </summary>
    public string MapFormatted => !ShowContacts ? ""
        : !knowledge.HasAsnTable ? Localizer.Instance["MapMissing"]
        : Localizer.Instance.Format("MapCredit",
            knowledge.Asn!.SourceDate.ToString("d", Localizer.Instance.Culture));
    public string RegistryFormatted => !ShowContacts || knowledge.Registry is not { } registry ? ""
        : Localizer.Instance.Format("RegistryCredit", registry.SourceDate.ToString("d",
            Localizer.Instance.Culture));

    /// <summary>
    /// Ignores null and the already active language, so the settings file is not rewritten
    /// needlessly. After switching, it saves the code, refreshes every card, node, submission and
    /// use, and raises change notices for the computed texts. Those texts read `Localizer`
    /// directly, so they would not notify on their own.
    /// </summary>
    partial void OnSelectedLanguageChanged(Language value)
    {
        if (value == null || value.Code == Localizer.Instance.Language.Code)
            return;
        Localizer.Instance.SetLanguage(value);
        var settings = AppSettings.Read();
        settings.Language = value.Code;
        AppSettings.Write(settings);
        foreach (var card in Cards) card.Refresh();
        foreach (var node in Path) node.Refresh();
        foreach (var item in Shared) item.Refresh();
        foreach (var use in Uses) use.Refresh();
        OnPropertyChanged(nameof(StatusFormatted));
        OnPropertyChanged(nameof(CheckFormatted));
        OnPropertyChanged(nameof(VersionFormatted));
        OnPropertyChanged(nameof(UpdateFormatted));
        OnPropertyChanged(nameof(MapFormatted));
        OnPropertyChanged(nameof(RegistryFormatted));
        OnPropertyChanged(nameof(Flow));
    }

    /// <summary>
    /// Shows the checking state while the server is asked about connectivity. A Rewritten answer
    /// still counts as online, and the server's version info is checked for an update.
    /// </summary>
    [RelayCommand]
    private async Task Start(CancellationToken ct)
    {
        Status = Reachability.Unknown;
        var cloud = await server.Online(ct);
        Status = cloud.State switch
        {
            OnlineState.Online or OnlineState.Rewritten => Reachability.Online,
            OnlineState.Captive => Reachability.Captive,
            _ => Reachability.Offline
        };
        NoteVersion(cloud.Server);
    }

    [RelayCommand]
    private async Task Leave()
    {
        // Set first so the view can show its farewell during the 2.2-second pause. A desktop
        // lifetime shuts down; any other lifetime quits through the platform.
        Leaving = true;
        await Task.Delay(2200);
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.Shutdown();
        else
            platform.Quit();
    }

    /// <summary>
    /// Back navigation closes the share sheet first, then the contacts panel. It returns false when
    /// neither was open, so the caller can handle the back press itself.
    /// </summary>
    public bool GoBack()
    {
        if (ShowShareSheet) { ShowShareSheet = false; return true; }
        if (!ShowContacts) return false;
        ShowContacts = false;
        return true;
    }

    [RelayCommand]
    private async Task Check(CancellationToken ct)
    {
        // Captured per run and compared in the posted callback below.
        var generation = ++checks;
        IsChecking = true;
        // Set at the start so the results area appears at once with running cards.
        HasResults = true;
        HistoryCleared = false;
        AskReach = false;
        OfferShare = false;
        sent = false;
        ShareResult = null;
        SharedId = null;
        if (!storySeen)
        {
            storySeen = true;
            var settings = AppSettings.Read();
            settings.StorySeen = true;
            AppSettings.Write(settings);
            OnPropertyChanged(nameof(StorySeen));
        }
        // Every card but Reach shows as running. Reach stays empty until the reach prompt is
        // answered or skipped.
        foreach (var card in Cards)
            card.Finding = card.Id == CheckId.Reach ? null : Finding.Running(card.Id);
        Uses.Clear();
        // One placeholder per `UseId`, with no data, until `ShowUses` replaces them with the run's
        // decisions.
        foreach (var group in Enum.GetValues<UseId>())
            Uses.Add(new UseViewModel(group, null));
        ResetPath(platform.Device);

        try
        {
            // The callback is posted to the UI thread before it touches bound collections.
            // Findings from an older generation are dropped there.
            lastRun = await runner.Run((finding, run) => Dispatcher.UIThread.Post(() =>
            {
                if (generation == checks) Apply(finding, run);
            }), ct);
            ShowUses(lastRun);
            // The offer opens unless the lifetime measurement is explicitly unfinished. In that
            // case the Behaviour branch in `Apply` opens it later.
            OfferShare = lastRun.Stun?.Ports?.LifetimeDone != false;
            OnPropertyChanged(nameof(ShowSharePreparing));
            OnPropertyChanged(nameof(CanOpenPorts));
            // The reach prompt only makes sense with a public address. Without one,
            // `SettleReach(null)` finalizes the Reach card right away.
            AskReach = lastRun.PublicV4 != null || lastRun.PublicV6 != null;
            if (!AskReach) SettleReach(null);
        }
        finally
        {
            IsChecking = false;
            // If the run threw or was cancelled before `ShowUses`, placeholders can remain, and
            // they are removed when any still reports `IsPending`.
            if (Uses.Any(u => u.IsPending)) Uses.Clear();
        }
    }

    [RelayCommand]
    private Task ReachOpenPorts(CancellationToken ct) => RunReach(ReachChoice.OpenPorts, ct);
    [RelayCommand]
    private Task ReachAsIs(CancellationToken ct) => RunReach(ReachChoice.AsIs, ct);
    [RelayCommand]
    private void ReachSkip()
    {
        AskReach = false;
        SettleReach(new ReachReport { Choice = ReachChoice.Skip });
    }

    /// <summary>
    /// Does nothing before a run exists. It hides the prompt and marks the Reach card running while
    /// the test runs. `IsReaching` is reset in `finally`, so the share offer reappears even after a
    /// cancel or failure.
    /// </summary>
    private async Task RunReach(ReachChoice choice, CancellationToken ct)
    {
        if (lastRun == null) return;
        AskReach = false;
        IsReaching = true;
        Cards.First(c => c.Id == CheckId.Reach).Finding = Finding.Running(CheckId.Reach);
        try
        {
            SettleReach(await reach.Run(lastRun, choice, ct));
        }
        finally
        {
            IsReaching = false;
        }
    }

    /// <summary>
    /// Stores the report (null, or a Skip choice) on the run and recomputes the Reach verdict. It
    /// replaces any earlier Reach finding, so the list keeps exactly one. Uses are then decided
    /// again because they depend on reach, and the hops are placed again because reach route
    /// answers feed `PlaceHops`.
    /// </summary>
    private void SettleReach(ReachReport? report)
    {
        if (lastRun == null) return;
        lastRun.Reach = report;
        var finding = Verdicts.Reach(report, lastRun);
        lastRun.Findings.RemoveAll(f => f.Id == CheckId.Reach);
        lastRun.Findings.Add(finding);
        Cards.First(c => c.Id == CheckId.Reach).Finding = finding;
        lastRun.Uses = Core.Checks.Uses.Decide(lastRun);
        ShowUses(lastRun);
        PlaceHops(lastRun);
    }

    private void ShowUses(RunReport run)
    {
        Uses.Clear();
        foreach (var use in run.Uses)
            Uses.Add(new UseViewModel(use.Id, use));
    }

    [RelayCommand]
    private void OpenShare()
    {
        if (lastRun == null) return;
        // The preview holds the exact JSON that `Send` uploads, built from the run, app version,
        // platform name and language code.
        SharePreview = SharePayload.From(lastRun, AppVersion.Number, platform.Name,
            Localizer.Instance.Language.Code).ToJson();
        ShowShareSheet = true;
    }

    [RelayCommand]
    private void CloseShare() => ShowShareSheet = false;

    [RelayCommand]
    private async Task Send(CancellationToken ct)
    {
        // `Send` needs an opened preview; without one it does nothing.
        if (SharePreview == null) return;
        ShowShareSheet = false;
        IsSending = true;
        try
        {
            var result = await server.Share(SharePreview, ct);
            var (shared, refusal) = (result.Data, result.Refusal);
            // A refusal reason of "too-many" gets its own message; any other failure shows the
            // generic one.
            if (shared == null)
            {
                ShareResult = Localizer.Instance[refusal?.Reason == "too-many"
                    ? "ShareTooMany" : "ShareFailed"];
                return;
            }
            // The id and token are kept locally so that `Unshare` can withdraw the report later.
            var submission = new Submission
            {
                Id = shared.Id,
                Token = shared.Token,
                KeepUntil = shared.KeepUntil,
                SentAt = DateTimeOffset.UtcNow
            };
            submissions.Add(submission);
            Shared.Add(new SubmissionViewModel(submission, Unshare));
            OnPropertyChanged(nameof(ShowShared));
            ShareResult = Localizer.Instance.Format("ShareSent",
                Texts.Date(shared.KeepUntil));
            SharedId = shared.Id;
            // Blocks the Behaviour branch of `Apply` from offering the share again for this run.
            sent = true;
            OfferShare = false;
        }
        finally
        {
            IsSending = false;
        }
    }

    private async Task Unshare(SubmissionViewModel item)
    {
        // Not cancellable. On failure the item is only marked and stays in the list and the store.
        if (!await server.Unshare(item.Id, item.Token, CancellationToken.None))
        {
            item.Failed = true;
            return;
        }
        submissions.Remove(item.Id);
        Shared.Remove(item);
        OnPropertyChanged(nameof(ShowShared));
    }

    [RelayCommand]
    private async Task CopyLink()
    {
        var link = Endpoints.Base + Endpoints.Downloads.GET_Page;
        // The platform's own share sheet is tried first. The clipboard is the fallback, used only
        // when a clipboard was supplied.
        if (platform.ShareLink(link, Localizer.Instance["AppName"]))
            return;
        if (Clipboard == null) return;
        await Clipboard.SetTextAsync(link);
        LinkCopied = true;
    }

    /// <summary>Removes old helper-router mappings from a usable network.</summary>
    public async Task CleanLeftovers()
    {
        await leftovers.Clean(CancellationToken.None);
    }

    /// <summary>Opens a saved, checked result directly instead of asking for checks again.</summary>
    public void Replay(RunReport run)
    {
        // Rebuilds the screen from the saved run without checking again. `instant` makes each
        // `Settle` set its node directly, and findings are applied in `CheckId` order.
        lastRun = run;
        HasResults = true;
        instant = true;
        foreach (var card in Cards)
            card.Finding = card.Id == CheckId.Reach ? null : Finding.Running(card.Id);
        ResetPath(run.Device);
        foreach (var finding in run.Findings.OrderBy(f => f.Id))
            Apply(finding, run);
        ShowUses(run);
        instant = false;
        OnPropertyChanged(nameof(CanOpenPorts));
        // The reach prompt reappears only if the saved run never settled reach.
        AskReach = run.Reach == null;
        OfferShare = true;
    }

    [RelayCommand]
    private void ToggleContacts() => ShowContacts = !ShowContacts;

    /// <summary>Shows the codes that lead a phone to the downloads.</summary>
    [RelayCommand]
    private Task ShowQr()
    {
        QrShown = true;
        return Task.CompletedTask;
    }

    [RelayCommand]
    private void ClearHistory()
    {
        history.Clear();
        HistoryCleared = true;
    }

    [RelayCommand] private void OpenCorrections() => OpenLink(CorrectionsUrl);
    [RelayCommand] private void OpenSource() => OpenLink(SourceUrl);
    [RelayCommand] private void OpenDownloads() => OpenLink(Endpoints.Base);
    [RelayCommand] private void OpenPrivacy() => OpenLink(Endpoints.Base + Endpoints.Downloads.GET_Privacy);

    /// <summary>Opens only https web addresses.</summary>
    private void OpenLink(string url)
    {
        if (Launcher == null || !Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps)
            return;
        // Fire-and-forget: the launch result is not observed.
        _ = Launcher.LaunchUriAsync(uri);
    }

    /// <summary>Notes a newer version announced by the server.</summary>
    private void NoteVersion(ViewInfo? info)
    {
        // Leaves `LatestVersion` unchanged unless both the announced and the own version parse as
        // `System.Version`.
        if (info == null || !Version.TryParse(info.Version, out var latest)
            || !Version.TryParse(AppVersion.Number, out var mine))
            return;
        // An equal or older announced version clears any earlier notice.
        LatestVersion = latest > mine ? info.Version : null;
    }

    private void Apply(Finding finding, RunReport run)
    {
        // Every finding updates its card, but only finished findings touch the status and the
        // path.
        var card = Cards.FirstOrDefault(c => c.Id == finding.Id);
        if (card != null) card.Finding = finding;
        if (finding.Outcome == Outcome.Running) return;
        switch (finding.Id)
        {
            case CheckId.Online:
                // Caution means captive only when the online check saw a captive portal; any other
                // caution still counts as online.
                Status = finding.Outcome switch
                {
                    Outcome.Good => Reachability.Online,
                    Outcome.Caution when run.Online?.State == OnlineState.Captive => Reachability.Captive,
                    Outcome.Caution => Reachability.Online,
                    _ => Reachability.Offline
                };
                NoteVersion(run.Online?.Server);
                Settle(NodeRole.Internet, finding.Outcome);
                break;
            case CheckId.Connection:
                DescribeDevice(run);
                var active = run.Local?.Active;
                var kind = active?.Kind ?? LinkKind.Unknown;
                // After `ResetPath` the second node is the router node, and it receives the link
                // kind key and speed, with speed 0 when unknown.
                var device = Path.Count > 1 ? Path[1] : null;
                if (device != null)
                {
                    device.LinkKey = kind switch
                    {
                        LinkKind.Wifi => "LinkWifi",
                        LinkKind.Cable => "LinkCable",
                        LinkKind.Mobile => "LinkMobile",
                        _ => "LinkOther"
                    };
                    device.LinkSpeed = active?.SpeedMbps ?? 0;
                }
                // On a mobile link the router node is shown as a tower. The carrier name comes
                // from the trimmed operator, else a lookup by network code, else the reported
                // carrier. It is joined with the radio as "carrier · radio" when both exist, else
                // whichever exists.
                if (Node(NodeRole.Router) is { } hop && kind == LinkKind.Mobile)
                {
                    hop.Art = "Tower";
                    hop.TitleKey = "PathMobileNetwork";
                    var mobile = run.Cellular;
                    var carrier = string.IsNullOrWhiteSpace(mobile?.Operator)
                        ? knowledge.CarrierFor(mobile?.NetworkCode) ?? mobile?.Carrier
                        : mobile.Operator.Trim();
                    hop.Details = Lines(carrier is null || mobile?.Radio is null ? carrier ?? mobile?.Radio
                            : $"{carrier} · {mobile.Radio}",
                        Address(run.Local?.GatewayV4));
                }
                // Only a Bad connection marks the device node bad; caution and unknown show as
                // good.
                Settle(NodeRole.Device, finding.Outcome == Outcome.Bad ? Outcome.Bad : Outcome.Good);
                break;
            case CheckId.Device:
                DescribeDevice(run);
                break;
            case CheckId.Router:
                if (Node(NodeRole.Router) is { } router && run.Router != null)
                {
                    if (run.Router.Label != null) router.TitleText = run.Router.Label;
                    // The local gateway stands in when the router report has none. Both addresses
                    // show as "gateway ↔ wan" only when both exist and differ. The second line
                    // lists the mapping protocols that did not stay silent.
                    var gateway = run.Router.Gateway ?? run.Local?.GatewayV4;
                    var wan = run.Router.WanAddress;
                    var services = new[] { (run.Router.Upnp, "UPnP"), (run.Router.NatPmp, "NAT-PMP"),
                        (run.Router.Pcp, "PCP") }.Where(p => p.Item1 != Answer.Silent).Select(p => p.Item2);
                    router.Details = Lines(gateway != null && wan != null && gateway != wan
                            ? $"{Address(gateway)} ↔ {Address(wan)}" : Address(gateway ?? wan),
                        string.Join(" · ", services));
                }
                // An unknown router outcome still lights the node as good.
                Settle(NodeRole.Router, finding.Outcome == Outcome.Unknown ? Outcome.Good : finding.Outcome);
                break;
            case CheckId.Nat:
                // A second router, a shared gateway or address translation adds an extra node in
                // the path.
                PathNodeViewModel? extra = run.Nat switch
                {
                    NatKind.DoubleNat => new PathNodeViewModel(NodeRole.Extra, "Router", "PathAnotherRouter")
                        { State = Outcome.Running },
                    NatKind.Shared => new PathNodeViewModel(NodeRole.Extra, "Shared", "PathSharedGateway")
                        { State = Outcome.Running },
                    NatKind.Translated => new PathNodeViewModel(NodeRole.Extra, "Shared", "PathTranslation")
                        { State = Outcome.Running },
                    _ => null
                };
                if (extra != null)
                {
                    // A shared gateway is labelled with the public IPv4 address; the other kinds
                    // use the router's WAN address.
                    extra.Details = Lines(Address(run.Nat == NatKind.Shared
                        ? run.PublicV4 : run.Router?.WanAddress));
                    var index = Path.IndexOf(Node(NodeRole.Provider));
                    // The extra node goes before the provider node, or at the end if there is
                    // none. Renumbering then fixes the indexes and moves the Nat card under the
                    // new node.
                    Path.Insert(index < 0 ? Path.Count : index, extra);
                    Renumber();
                    Settle(NodeRole.Extra, finding.Outcome);
                }
                // Placed again because the home network node may now be the extra node.
                PlaceHops(run);
                break;
            case CheckId.Provider:
                if (Node(NodeRole.Provider) is { } provider && (run.NetworkV4 ?? run.NetworkV6) is { } as4)
                {
                    provider.TitleText = run.Provider?.Name ?? as4.Name;
                    provider.Details = Lines($"AS{as4.Number}",
                        as4.Name != provider.TitleText ? as4.Name : null,
                        Texts.Isolate((run.NetworkV4 != null ? run.BlockV4 : run.BlockV6)?.Name));
                }
                Settle(NodeRole.Provider, finding.Outcome == Outcome.Unknown ? Outcome.Good : finding.Outcome);
                break;
            case CheckId.Behaviour:
                // For a shared gateway whose ports are kept or assigned in order, the public
                // address is shown with the observed port range.
                if (Node(NodeRole.Extra) is { } otherRouter
                    && run.Nat == NatKind.Shared && run.PublicV4 != null
                    && run.Stun?.Ports?.Pattern is PortPattern.Kept or PortPattern.InOrder)
                    otherRouter.Details = Lines(Address($"{run.PublicV4}:{run.Stun!.Ports!.Low}–{run.Stun!.Ports.High}"));
                // Opens the share offer once the lifetime measurement finishes, but only for the
                // current run, after checking has ended, and if nothing was sent yet.
                if (run.Stun?.Ports?.LifetimeDone == true && ReferenceEquals(run, lastRun)
                    && !IsChecking && !sent)
                    OfferShare = true;
                break;
            case CheckId.Addresses:
                if (Node(NodeRole.Internet) is { } globe)
                    globe.Details = Lines(Address(run.PublicV4), Address(run.PublicV6));
                break;
        }
    }

    private void DescribeDevice(RunReport run)
    {
        // Shows the device model and the local IPv4 address, or failing that the first global IPv6
        // address.
        if (Node(NodeRole.Device) is not { } device) return;
        device.Details = Lines(Texts.Isolate(run.DeviceReport?.Model),
            Address(run.Local?.LocalV4 ?? run.Local?.GlobalV6.FirstOrDefault()));
    }

    /// <summary>
    /// Traceroute hops past the first one are split, skipping the destination. Hops before the
    /// first public address count as home network; from that hop on, all count as wide network.
    /// Runs of unanswered hops collapse into one "…". For example, private, none, none, public
    /// becomes a home list of the private address and "…", and a wide list of the public address.
    /// </summary>
    private void PlaceHops(RunReport run)
    {
        var lan = new List<string>();
        var wan = new List<string>();
        foreach (var hop in run.Hops.Where(h => h.Distance > 1 && !h.IsDestination))
        {
            var public4 = hop.Address != null && hop.Kind == AddressKind.Public;
            var list = public4 || wan.Count > 0 ? wan : lan;
            var text = hop.Address == null ? "…" : Address(hop.Address);
            if (public4 && knowledge.Asn?.Find(Addresses.Parse(hop.Address!)) is { } as4)
                text = $"{text} · AS{as4.Number}";
            if (text != "…" || list.LastOrDefault() != "…")
                list.Add(text);
        }
        // Route answers from the reach test, IPv4 preferred, read from the far end back. Those in
        // the run's own AS go toward this network and all others go beyond.
        var answers = run.Reach?.V4?.Route ?? run.Reach?.V6?.Route ?? new();
        // Zero when the own AS is unknown, and then no answer is counted toward this network.
        var own = (run.NetworkV4 ?? run.NetworkV6)?.Number ?? 0;
        var towardMe = new List<string>();
        var beyond = new List<string>();
        foreach (var answer in answers.Reverse<ViewHop>())
        {
            var asn = knowledge.Asn?.Find(Addresses.Parse(answer.Address))?.Number ?? 0;
            var text = Address(answer.Name ?? answer.Address);
            if (asn != 0)
                text = $"{text} · AS{asn}";
            (asn == own && own != 0 ? towardMe : beyond).Add(text);
        }

        // The home hops attach to the extra node if present, else to the provider. The provider
        // gets the own-AS answers, after the home hops when it is also the home node. The internet
        // node prefers the route answers and falls back to the wide traceroute hops.
        var homeNetwork = Node(NodeRole.Extra) ?? Node(NodeRole.Provider);
        if (homeNetwork != null)
            homeNetwork.Hops = lan;
        if (Node(NodeRole.Provider) is { } ispNode && towardMe.Count > 0)
            ispNode.Hops = ReferenceEquals(homeNetwork, ispNode) ? [.. lan, .. towardMe] : towardMe;
        if (Node(NodeRole.Internet) is { } destination)
            destination.Hops = beyond.Count > 0 ? beyond : wan;
    }

    /// <summary>Keeps only the lines that hold text.</summary>
    private static List<string> Lines(params string?[] lines)
        => lines.Where(l => !string.IsNullOrWhiteSpace(l)).Select(l => l!).ToList();

    /// <summary>Lets long addresses wrap after each colon.</summary>
    private static string Address(string? text) => Texts.Isolate(text?.Replace(":", ":\u200B"));

    /// <summary>
    /// Decides which path node lists each card. Nat moves to the extra node only while one exists,
    /// and every unlisted check belongs to the internet node.
    /// </summary>
    private static NodeRole Home(CheckId id, bool extra) => id switch
    {
        CheckId.Device or CheckId.Connection => NodeRole.Device,
        CheckId.Nat when extra => NodeRole.Extra,
        CheckId.Nat or CheckId.Router or CheckId.Behaviour => NodeRole.Router,
        CheckId.Provider or CheckId.Mail or CheckId.Dns or CheckId.Speed
            => NodeRole.Provider,
        _ => NodeRole.Internet
    };

    /// <summary>
    /// Always starts with four running nodes. Pending outcomes are dropped because they belong to
    /// the replaced nodes, and renumbering attaches the cards to the new nodes.
    /// </summary>
    private void ResetPath(DeviceKind device)
    {
        Path.Clear();
        Path.Add(new PathNodeViewModel(NodeRole.Device,
            device == DeviceKind.Phone ? "Phone" : "Laptop",
            device == DeviceKind.Phone ? "PathThisPhone" : "PathThisComputer"));
        Path.Add(new PathNodeViewModel(NodeRole.Router, "Router", "PathRouter"));
        Path.Add(new PathNodeViewModel(NodeRole.Provider, "Building", "PathProvider"));
        Path.Add(new PathNodeViewModel(NodeRole.Internet, "Globe", "PathInternet"));
        foreach (var node in Path) node.State = Outcome.Running;
        pending.Clear();
        Renumber();
    }

    /// <summary>
    /// A role with no node is ignored. Outside a replay the outcome is queued, and a reveal loop is
    /// started unless one already runs.
    /// </summary>
    private void Settle(NodeRole role, Outcome outcome)
    {
        if (Node(role) is not { } node) return;
        if (instant)
        {
            node.State = outcome;
            return;
        }
        pending[node] = outcome;
        _ = Reveal();
    }

    /// <summary>Lights the path nodes in order, one beat apart, as their outcomes arrive.</summary>
    private async Task Reveal()
    {
        if (revealing) return;
        revealing = true;
        try
        {
            // Takes the first node whose `IsLit` is false, in path order, and stops when that
            // node's outcome has not arrived. Later nodes therefore wait for earlier ones. For
            // example, a provider settled before the router waits, then both light 320 ms apart.
            // Outcomes that arrive during a delay are picked up by the running loop.
            for (PathNodeViewModel? next; (next = Path.FirstOrDefault(n => !n.IsLit)) != null
                && pending.TryGetValue(next, out var outcome);)
            {
                await Task.Delay(320);
                next.State = outcome;
                pending.Remove(next);
            }
        }
        finally
        {
            revealing = false;
        }
    }

    /// <summary>
    /// Indexes follow the path order. Card lists are cleared and rebuilt so each card appears under
    /// exactly one home node.
    /// </summary>
    private void Renumber()
    {
        for (var i = 0; i < Path.Count; i++) Path[i].Index = i;
        var intervening = Node(NodeRole.Extra) != null;
        foreach (var node in Path) node.Cards.Clear();
        foreach (var card in Cards) Node(Home(card.Id, intervening))?.Cards.Add(card);
    }

    private PathNodeViewModel? Node(NodeRole role) => Path.FirstOrDefault(n => n.Role == role);
}
