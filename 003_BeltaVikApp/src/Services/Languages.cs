using System.Globalization;
using System.Text.Json;

namespace BeltaVik.App.Services;

/// <summary>One language: its code, its own name for itself, its name in English, and its
/// reading direction.</summary>
public class Language
{
    public string Code { get; set; }
    public string Name { get; set; }
    public string English { get; set; }
    public bool Rtl { get; set; }

    /// <summary>Absent for full translations; "draft" for one still being phrased; "reviewed"
    /// once a native speaker checks it.</summary>
    public string Status { get; set; }

    public bool IsDraft => Status == "draft";
}

/// <summary>
/// The languages the picker offers — everything with a translation shipped. English is the
/// safety net (every key exists there), so it is always present even if the list itself failed
/// to load; that is what makes a bad translation resource a gap to fix, not a blank window.
/// </summary>
public static class Languages
{
    public static Language Fallback { get; } = new()
    {
        Code = "en", Name = "English", English = "English", Status = "reviewed",
    };

    /// <summary>Sorted by their own names, ignoring case.</summary>
    public static IReadOnlyList<Language> All { get; } = Load();

    private static List<Language> Load()
    {
        using var file = typeof(Languages).Assembly.GetManifestResourceStream("languages.json");
        if (file is null) return [Fallback];

        var list = (JsonSerializer.Deserialize(file, AppJsonContext.Default.ListLanguage) ?? [])
            .Where(l => Localizer.Has(l.Code)).ToList();
        return list.Count == 0
            ? [Fallback]
            : list.OrderBy(l => l.Name, StringComparer.Create(CultureInfo.InvariantCulture, CompareOptions.IgnoreCase)).ToList();
    }

    public static Language? Find(string? code) =>
        string.IsNullOrEmpty(code)
            ? null
            : All.FirstOrDefault(l => string.Equals(l.Code, code, StringComparison.OrdinalIgnoreCase));

    /// <summary>"pt-BR" falls back to "pt" when there is no Brazilian file of its own, then to
    /// English — a country this picker never offered still gets a language it did.</summary>
    public static Language ForCulture(CultureInfo culture)
    {
        for (var current = culture; current is not null && !string.IsNullOrEmpty(current.Name); current = current.Parent)
            if (Find(current.Name) is { } found) return found;

        return Find(Fallback.Code) ?? Fallback;
    }
}
