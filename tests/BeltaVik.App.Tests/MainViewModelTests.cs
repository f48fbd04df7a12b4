/*
 * Drives the view model built by App.Compose through language changes, history clearing, the
 * contacts panel, the back gesture, replaying a captive-portal run, opening links and copying the
 * app link, all in Avalonia's headless mode with no network check. The assembly attributes make
 * BuildAvaloniaApp the headless test application and run the tests one at a time, which matters
 * because they share Localizer.Instance and one settings folder. A module initializer points
 * XDG_CONFIG_HOME at a fresh temporary folder before any test runs, so settings, history and
 * submissions land there. Tests that switch language restore the fallback in finally so later
 * tests read English.
 */
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input.Platform;
using Avalonia.Platform.Storage;
using BeltaVik.App.Services;
using BeltaVik.App.ViewModels;
using BeltaVik.Core.Checks;
using BeltaVik.Core.History;
using BeltaVik.Shared;

[assembly: AvaloniaTestApplication(typeof(BeltaVik.App.Tests.MainViewModelTests))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BeltaVik.App.Tests;

/// <summary>The window's jobs through the view model the App composes, with no check run.</summary>
public class MainViewModelTests
{
    /// <summary>
    /// Named by the AvaloniaTestApplication attribute above; it builds the real App type on the
    /// headless platform with default options.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new());

    /// <summary>Settings, history and submissions go to a folder of the tests' own.</summary>
    [ModuleInitializer]
    internal static void OwnFolder() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME",
        Directory.CreateTempSubdirectory("beltavik-app-tests").FullName);

    /// <summary>
    /// Records every URI it is asked to launch and reports success, while launching a file always
    /// reports failure; OpenLinkOpensHttpsOnly reads Opened to see which links got past the view
    /// model.
    /// </summary>
    private sealed class Launcher : ILauncher
    {
        public List<Uri> Opened { get; } = [];
        public Task<bool> LaunchUriAsync(Uri uri) { Opened.Add(uri); return Task.FromResult(true); }
        public Task<bool> LaunchFileAsync(IStorageItem item) => Task.FromResult(false);
    }

    /// <summary>
    /// A run whose only finding is the online verdict for a captive network with a portal host; the
    /// given facts are appended to that finding, so tests can put links on the Online card.
    /// </summary>
    private static RunReport Captive(params Fact[] facts)
    {
        var run = new RunReport
        {
            Online = new OnlineReport { State = OnlineState.Captive, Portal = "portal.example" },
            Local = new(),
        };
        run.Findings.Add(Verdicts.Online(run.Online, run.Local));
        run.Findings[0].Facts.AddRange(facts);
        return run;
    }

    [AvaloniaFact]
    public void LanguageChangePersistsAndRefreshesTheCards()
    {
        var model = App.Compose();
        var titles = 0;
        // Counts notifications for Title or for every property (an empty name); the assert expects
        // exactly one, so a language change must refresh the card once, neither never nor twice.
        model.Cards[0].PropertyChanged += (_, e) => titles += e.PropertyName is "" or "Title" ? 1 : 0;
        try
        {
            model.SelectedLanguage = new Language { Code = "de", Name = "Deutsch", English = "German" };
            Assert.Equal("de", AppSettings.Read().Language);
            Assert.Equal("de", Localizer.Instance.Language.Code);
            Assert.Equal(1, titles);
        }
        finally
        {
            // Puts the fallback back, since later tests share the localizer and the settings file.
            model.SelectedLanguage = Languages.Fallback;
        }
    }

    [AvaloniaFact]
    public void ClearHistoryEmptiesTheHistory()
    {
        var model = App.Compose();
        // Writes an entry straight into the store in the tests' folder, so clearing has something
        // to remove and the assert rereads the store rather than trusting the model.
        new HistoryStore(AppSettings.Folder).Append(new HistoryEntry { At = DateTimeOffset.UtcNow, Network = "test" });
        model.ClearHistoryCommand.Execute(null);
        Assert.Empty(new HistoryStore(AppSettings.Folder).Read());
        Assert.True(model.HistoryCleared);
    }

    [AvaloniaFact]
    public void ToggleContactsShowsTheCredits()
    {
        var model = App.Compose();
        // The credits stay empty until the contacts are shown, so the toggle is what fills them.
        Assert.Equal("", model.MapFormatted);
        model.ToggleContactsCommand.Execute(null);
        Assert.True(model.ShowContacts);
        Assert.NotEqual("", model.MapFormatted);
    }

    [AvaloniaFact]
    public void GoBackClosesTheShareSheetThenTheContacts()
    {
        var model = App.Compose();
        model.ShowContacts = true;
        model.ShowShareSheet = true;
        // Each call closes the topmost open layer and returns true, the share sheet before the
        // contacts; with nothing left open it returns false.
        Assert.True(model.GoBack());
        Assert.False(model.ShowShareSheet);
        Assert.True(model.ShowContacts);
        Assert.True(model.GoBack());
        Assert.False(model.ShowContacts);
        Assert.False(model.GoBack());
    }

    [AvaloniaFact]
    public void ReplayShowsTheFindingsOnTheCardsAndThePath()
    {
        var model = App.Compose();
        model.Replay(Captive());
        var online = model.Cards.Single(c => c.Id == CheckId.Online);
        Assert.True(online.IsCaution);
        Assert.Contains(online.Facts, f => f.CopyText == "portal.example");
        Assert.Equal(Reachability.Captive, model.Status);
        // Four nodes in this order; the captive state puts the caution on the Internet node, which
        // holds the Online card.
        Assert.Equal([NodeRole.Device, NodeRole.Router, NodeRole.Provider, NodeRole.Internet],
            model.Path.Select(n => n.Role));
        var internet = model.Path.Single(n => n.Role == NodeRole.Internet);
        Assert.True(internet.IsCaution);
        Assert.Contains(online, internet.Cards);
        Assert.True(model.AskReach);
    }

    [AvaloniaFact]
    public void OpenLinkOpensHttpsOnly()
    {
        var model = App.Compose();
        var launcher = new Launcher();
        model.Launcher = launcher;
        // Three links under one label: whether or not each shows a link, only the https one may
        // reach the launcher, so the http and file links must be refused.
        model.Replay(Captive(new Fact { Label = "FactProviderSheet", Link = "https://provider.example/sheet" },
            new Fact { Label = "FactProviderSheet", Link = "http://provider.example/sheet" },
            new Fact { Label = "FactProviderSheet", Link = "file:///etc/passwd" }));
        foreach (var fact in model.Cards.Single(c => c.Id == CheckId.Online).Facts.Where(f => f.ShowLink))
            fact.OpenCommand.Execute(null);
        model.OpenPrivacyCommand.Execute(null);
        // The privacy page is opened after the facts, so its URI comes last.
        Assert.Equal(["https://provider.example/sheet", Endpoints.Base + "/privacy"],
            launcher.Opened.Select(u => u.OriginalString));
    }

    [AvaloniaFact]
    public async Task CopyLinkFallsBackToTheClipboard()
    {
        var model = App.Compose();
        // Showing a window gives the headless platform a clipboard to hand to the model; the
        // assert reads the text back from that same clipboard.
        var window = new Window();
        window.Show();
        model.Clipboard = window.Clipboard;
        await model.CopyLinkCommand.ExecuteAsync(null);
        Assert.Equal(Endpoints.Base + "/", await window.Clipboard!.TryGetTextAsync());
        Assert.True(model.LinkCopied);
    }
}
