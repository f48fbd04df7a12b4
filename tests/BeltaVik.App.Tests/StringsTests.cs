/*
 * Checks how findings become English words with their figures, how the German draft falls back to
 * English for keys it lacks, and how picking the draft through the view model retitles the cards
 * and raises the draft notice. SpeedCard builds a card straight from a speed verdict, outside any
 * composed model. Tests that switch language restore the fallback in finally, because the
 * localizer is one shared instance.
 */
using Avalonia.Headless.XUnit;
using BeltaVik.App.Services;
using BeltaVik.App.ViewModels;
using BeltaVik.Core.Checks;
using BeltaVik.Core.Net;

namespace BeltaVik.App.Tests;

/// <summary>The window's words: strings.en.json, the draft language and languages.json.</summary>
public class StringsTests
{
    /// <summary>
    /// The callback passed in does nothing; only the finding matters here.
    /// </summary>
    private static CardViewModel SpeedCard() => new(CheckId.Speed, _ => { })
    {
        Finding = Verdicts.Speed(new SpeedReport
            { DownMbps = 93.4, UpMbps = 38.2, DownBytes = 15_000_000, UpBytes = 5_000_000, RoundTripMs = 12 }),
    };

    [Fact]
    public void AFindingAndItsFactsReadAsWordsWithTheirFigures()
    {
        var card = SpeedCard();
        Assert.Equal("Speed", card.Title);
        Assert.Equal("93.4 Mbit/s down, 38.2 Mbit/s up.", card.Summary);
        Assert.Equal("Info", card.OutcomeFormatted);
        // Data used divides bytes by 1,048,576: 15,000,000 gives about 14.3 and 5,000,000 about
        // 4.77, shown as 14 and 4 MiB, so the figure is cut down, not rounded.
        Assert.Equal([("Download", "93.4 Mbit/s"), ("Upload", "38.2 Mbit/s"),
                ("Data used", "14 MiB down, 4 MiB up"), ("Round trip", "12 ms")],
            card.Facts.Select(f => (f.Label, f.Value)));
    }

    [Fact]
    public void AKeyTheDraftLacksFallsBackToEnglish()
    {
        try
        {
            Localizer.Instance.SetLanguage(Languages.Find("de")!);
            var card = SpeedCard();
            Assert.Equal("Geschwindigkeit", card.Title);
            // The German title exists but the summary's key does not, so the summary stays in
            // English.
            Assert.Equal("93.4 Mbit/s down, 38.2 Mbit/s up.", card.Summary);
        }
        finally
        {
            Localizer.Instance.SetLanguage(Languages.Fallback);
        }
    }

    [AvaloniaFact]
    public void PickingTheDraftChangesTheCardTitlesAndShowsTheNotice()
    {
        var model = App.Compose();
        var speed = model.Cards.Single(c => c.Id == CheckId.Speed);
        Assert.Equal("Speed", speed.Title);
        Assert.False(model.ShowDraftNotice);
        try
        {
            // Picks the draft from the model's own list of languages rather than building one.
            model.SelectedLanguage = model.Languages.Single(l => l.Code == "de");
            Assert.Equal("Geschwindigkeit", speed.Title);
            Assert.True(model.ShowDraftNotice);
        }
        finally
        {
            model.SelectedLanguage = Languages.Fallback;
        }
    }
}
