using BeltaVik.App.Services;
using BeltaVik.App.ViewModels;
using BeltaVik.Core.Checks;
using BeltaVik.Core.History;
using Xunit.Sdk;

namespace BeltaVik.App.Tests;

/// <summary>
/// An Avalonia test that uses the network: it runs only inside stubs/run, on the program's side of
/// the stand-ins' network (BELTAVIK_STUBS set, 192.0.2.10 on a local link); elsewhere it is skipped.
/// </summary>
[XunitTestCaseDiscoverer("Avalonia.Headless.XUnit.AvaloniaUIFactDiscoverer", "Avalonia.Headless.XUnit")]
public sealed class StubsAvaloniaFactAttribute : FactAttribute
{
    public StubsAvaloniaFactAttribute() => Skip = BeltaVik.Tests.Stubs.Missing;
}

/// <summary>A check run, the reach question and sharing, through the view model the App composes,
/// against the stand-ins.</summary>
public class CheckRunTests
{
    private static MainViewModel? checkedModel;

    /// <summary>One check run serves every test here, as one run serves the window's later answers.</summary>
    private static async Task<MainViewModel> Checked()
    {
        if (checkedModel == null)
        {
            var model = App.Compose();
            await model.CheckCommand.ExecuteAsync(null);
            // The last findings reach the cards through the dispatcher, as in the window: let them land.
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            checkedModel = model;
        }
        return checkedModel;
    }

    private static CardViewModel Reach(MainViewModel model) => model.Cards.Single(c => c.Id == CheckId.Reach);

    [StubsAvaloniaFact]
    public async Task CheckSettlesEveryCard()
    {
        var model = await Checked();
        foreach (var card in model.Cards.Where(c => c.Id != CheckId.Reach))
        {
            Assert.False(card.IsWaiting || card.ShowRunning, $"{card.Id} did not settle");
            Assert.NotEqual("CheckFailed", card.Finding!.Summary);
        }
        Assert.Contains("Example Net", model.Cards.Single(c => c.Id == CheckId.Provider).Summary);
        Assert.Equal(6, model.Uses.Count);
        Assert.DoesNotContain(model.Uses, u => u.IsPending);
        Assert.True(model.AskReach);
    }

    [StubsAvaloniaFact]
    public async Task ReachOpenPortsProvesTheWayIn()
    {
        var model = await Checked();
        await model.ReachOpenPortsCommand.ExecuteAsync(null);
        Assert.Equal(Outcome.Good, Reach(model).Outcome);
        Assert.Contains(Reach(model).Facts, f => f.Label == Localizer.Instance["FactMapping"]);
        Assert.DoesNotContain(model.Uses, u => u.IsPending);
    }

    [StubsAvaloniaFact]
    public async Task ReachAsIsAsksWithoutMapping()
    {
        var model = await Checked();
        await model.ReachAsIsCommand.ExecuteAsync(null);
        Assert.Equal("ReachV6Only", Reach(model).Finding!.Summary);
        Assert.DoesNotContain(Reach(model).Facts, f => f.Label == Localizer.Instance["FactMapping"]);
    }

    [StubsAvaloniaFact]
    public async Task ReachSkipSettlesWithoutAsking()
    {
        var model = await Checked();
        model.ReachSkipCommand.Execute(null);
        Assert.False(Reach(model).IsWaiting || Reach(model).ShowRunning);
        Assert.False(model.AskReach);
        Assert.DoesNotContain(model.Uses, u => u.IsPending);
    }

    [StubsAvaloniaFact]
    public async Task SendThenUnshare()
    {
        var model = await Checked();
        model.OpenShareCommand.Execute(null);
        Assert.True(model.ShowShareSheet);
        Assert.StartsWith("{", model.SharePreview);
        await model.SendCommand.ExecuteAsync(null);
        var item = model.Shared.Single(s => s.Id == model.SharedId);
        Assert.Equal(Localizer.Instance.Format("ShareSent", Texts.Date(new Submissions(AppSettings.Folder)
            .Read().Single(s => s.Id == item.Id).KeepUntil)), model.ShareResult);

        // After a restart it is listed still; a copy with a wrong token fails to delete and stays.
        new Submissions(AppSettings.Folder).Add(new Submission { Id = item.Id, Token = "wrong" });
        var restarted = App.Compose();
        Assert.Contains(restarted.Shared, s => s.Id == item.Id && s.Token == item.Token);
        var forged = restarted.Shared.Single(s => s.Token == "wrong");
        await forged.DeleteCommand.ExecuteAsync(null);
        Assert.True(forged.Failed);
        Assert.Contains(forged, restarted.Shared);

        await item.DeleteCommand.ExecuteAsync(null);
        Assert.DoesNotContain(item, model.Shared);
        Assert.DoesNotContain(new Submissions(AppSettings.Folder).Read(), s => s.Token == item.Token);
        // Gone on the server too: now the wrong token meets no share to refuse it.
        await forged.DeleteCommand.ExecuteAsync(null);
        Assert.DoesNotContain(forged, restarted.Shared);
    }

    [StubsAvaloniaFact]
    public async Task FailedSendShowsItsMessage()
    {
        var model = await Checked();
        model.SharePreview = "[]";
        await model.SendCommand.ExecuteAsync(null);
        Assert.Equal(Localizer.Instance["ShareFailed"], model.ShareResult);
    }
}
