using System.ComponentModel;
using System.Globalization;
using System.Text.Json;

namespace BeltaVik.App.Services;

/// <summary>
/// The interface's words and their reading direction, read from embedded JSON.
/// English always backs every key, so a half-finished translation is a gap in
/// that language, never a blank button.
/// </summary>
public sealed class Localizer : INotifyPropertyChanged
{
    public static Localizer Instance { get; } = new();

    /// <summary>The program's name, kept left to right inside right-to-left text so its
    /// question mark stays at its end.</summary>
    private const string Name = "beltavik?";

    private readonly Dictionary<string, string> english = Load(Languages.Fallback.Code);

    private Dictionary<string, string> current;

    public Localizer() => current = english;

    public Language Language { get; private set; } = Languages.Fallback;
    public CultureInfo Culture { get; private set; } = CultureInfo.GetCultureInfo(Languages.Fallback.Code);
    public bool IsRightToLeft => Language.Rtl;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string this[string key] =>
        current.GetValueOrDefault(key) ?? english.GetValueOrDefault(key) ?? key;

    /// <summary>Format a translated phrase. A phrase whose format does not fit its arguments
    /// is shown unformatted.</summary>
    public string Format(string key, params object[] args)
    {
        try { return string.Format(Culture, this[key], args); }
        catch (FormatException) { return this[key]; }
    }

    public void SetLanguage(Language language)
    {
        Language = language ?? Languages.Fallback;
        current = Language.Code == Languages.Fallback.Code ? english : Load(Language.Code);

        if (Language.Rtl)
        {
            // Copy any gaps from English, then keep the program's own name reading left to right.
            var shown = current;
            current = english.Keys.Union(shown.Keys).ToDictionary(
                k => k,
                k => (shown.GetValueOrDefault(k) ?? english[k])
                    .Replace(Name, "\u2066" + Name + "\u2069", StringComparison.Ordinal));
        }

        Culture = CultureFor(Language.Code);
        CultureInfo.DefaultThreadCurrentCulture = Culture;
        CultureInfo.DefaultThreadCurrentUICulture = Culture;
        CultureInfo.CurrentCulture = Culture;
        CultureInfo.CurrentUICulture = Culture;

        // Both: the language-name label sits outside any binding on the indexer.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item"));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
    }

    public static bool Has(string code) =>
        typeof(Localizer).Assembly.GetManifestResourceInfo(ResourceName(code)) is not null;

    private static string ResourceName(string code) => $"strings.{code}.json";

    private static Dictionary<string, string> Load(string code)
    {
        using var file = typeof(Localizer).Assembly.GetManifestResourceStream(ResourceName(code));
        return file is null
            ? new Dictionary<string, string>()
            : JsonSerializer.Deserialize(file, AppJsonContext.Default.DictionaryStringString) ?? [];
    }

    private static CultureInfo CultureFor(string code)
    {
        try { return CultureInfo.GetCultureInfo(code); }
        catch (CultureNotFoundException) { return CultureInfo.InvariantCulture; }
    }
}
