using System.Globalization;
using BeltaVik.Core.Checks;

namespace BeltaVik.App.Services;

/// <summary>
/// Findings speak in English, by design: everything that must agree — JSON, Markdown, the
/// self-test and this window — derives the same words from one English source. Translation
/// is this GUI's job alone, applied here at the edge.
/// </summary>
public static class Texts
{
    /// <summary>A finding's statement in the window's language. Dates among its arguments are
    /// written the way this culture writes them.</summary>
    public static string Summary(Finding finding) =>
        finding?.Summary is null
            ? ""
            : Localizer.Instance.Format(finding.Summary, finding.Args.Select<string, object>(Argument).ToArray());

    /// <summary>One fact's statement in this window's language, right to left or not.</summary>
    public static string Value(Fact fact)
    {
        if (fact.Text is not null) return Isolate(fact.Text);
        if (fact.Key is null) return fact.Date is null ? "" : Date(fact.Date);

        object[] args = fact.Amount is not null
            ? [Money(fact.Amount.Value, fact.Currency)]
            : fact.Args.Select<string, object>(Argument).ToArray();
        return Localizer.Instance.Format(fact.Key, args);
    }

    /// <summary>The provenance line under a fact, already joined: one label or two, a date or
    /// none.</summary>
    public static string Source(Fact fact)
    {
        var parts = new List<string>();
        if (fact.Basis is not null)
            parts.Add(fact.Of is null
                ? Localizer.Instance[fact.Basis]
                : Localizer.Instance.Format(fact.Basis, fact.Agree, fact.Of));
        if (fact.Date is not null && fact.Key is not null)
            parts.Add(Date(fact.Date));
        return string.Join(", ", parts);
    }

    public static string Money(decimal amount, string? currency)
    {
        // A copy of the culture's format with the symbol swapped in place, never the shared one.
        var format = (NumberFormatInfo)Localizer.Instance.Culture.NumberFormat.Clone();
        format.CurrencySymbol = currency switch { "EUR" => "€", "USD" => "$", "GBP" => "£", _ => currency ?? "" };

        // The symbol goes where the culture puts it, not always in front.
        return amount.ToString("C2", format);
    }

    /// <summary>A date the way this culture writes one; text that is not a date is shown as it is.</summary>
    public static string Date(string text)
    {
        var culture = Localizer.Instance.Culture;
        return DateTime.TryParseExact(
                   text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var exact)
            ? exact.ToString("d", culture)
            : DateTime.TryParseExact(
                  text, "yyyy-MM", CultureInfo.InvariantCulture, DateTimeStyles.None, out var month)
                ? month.ToString("Y", culture)
                : text;
    }

    /// <summary>Wraps the text in a first-strong isolate, so its own direction cannot disturb
    /// the line around it.</summary>
    public static string Isolate(string text) =>
        string.IsNullOrEmpty(text) ? text : "\u2068" + text + "\u2069";

    private static object Argument(string text) =>
        DateTime.TryParseExact(
            text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? date.ToString("d", Localizer.Instance.Culture)
            : text;
}
