/*
 * Copies Text to the window's clipboard on a routed event and raises IsCopied for two seconds,
 * letting only the latest copy clear it.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;

namespace BeltaVik.App.Views;

public partial class CopyField : UserControl
{
	/// <summary>
	/// Each copy captures its own count, so a stale delay can detect that a newer copy has happened
	/// since.
	/// </summary>
	private int copies = 0;

	public static readonly StyledProperty<string?> TextProperty =
		AvaloniaProperty.Register<CopyField, string?>(nameof(Text));

	public string? Text
	{
		get => GetValue(TextProperty);
		set => SetValue(TextProperty, value);
	}

	public CopyField()
	{
		InitializeComponent();
	}

	private async void OnCopy(object? sender, RoutedEventArgs e)
	{
		var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
		// A missing clipboard or null or empty Text means nothing is copied or flagged.
		if (clipboard is null || string.IsNullOrEmpty(Text))
		{
			return;
		}

		await clipboard.SetTextAsync(Text);

		var copy = ++copies;
		IsCopied = true;
		await Task.Delay(TimeSpan.FromSeconds(2));

		// Copies at 0s and 1s take 1 and 2; the first delay sees 2 and skips, so IsCopied clears
		// at 3s.
		if (copy == copies)
		{
			IsCopied = false;
		}
	}

	public static readonly StyledProperty<string?> CopyIdProperty =
		AvaloniaProperty.Register<CopyField, string?>(nameof(CopyId));

	public string? CopyId
	{
		get => GetValue(CopyIdProperty);
		set => SetValue(CopyIdProperty, value);
	}

	public static readonly StyledProperty<bool> IsCopiedProperty =
		AvaloniaProperty.Register<CopyField, bool>(nameof(IsCopied));

	public bool IsCopied
	{
		get => GetValue(IsCopiedProperty);
		set => SetValue(IsCopiedProperty, value);
	}
}
