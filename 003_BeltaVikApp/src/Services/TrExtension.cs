using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;

namespace BeltaVik.App.Services;

/// <summary>A one-way binding to a translated phrase, refreshed whenever the language changes.</summary>
public sealed class TrExtension : MarkupExtension
{
    public TrExtension()
    {
    }

    public TrExtension(string key) => Key = key;

    public string? Key { get; set; }

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        var binding = new ReflectionBindingExtension($"[{Key}]")
        {
            Mode = BindingMode.OneWay,
            Source = Localizer.Instance,
        };
        // Called from code there is no provider, and a plain binding to the indexer needs none.
        return serviceProvider is null
            ? new Binding(binding.Path, BindingMode.OneWay) { Source = Localizer.Instance }
            : binding.ProvideValue(serviceProvider);
    }
}
