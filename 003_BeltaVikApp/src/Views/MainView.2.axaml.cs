using System;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace BeltaVik.App.Views;

public partial class MainView : UserControl
{
    [RequiresUnreferencedCode("Avalonia XAML loading uses reflection for control instantiation")]
    [RequiresDynamicCode("Avalonia XAML loading may require runtime code generation")]
    public MainView()
    {
        InitializeComponent();
    }

    [RequiresUnreferencedCode("Avalonia XAML loading uses reflection for control instantiation")]
    [RequiresDynamicCode("Avalonia XAML loading may require runtime code generation")]
    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);

    private async void CopyDeviceIdButton_OnClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not BeltaVik.ViewModels.MainViewModel vm) return;
        if (string.IsNullOrWhiteSpace(vm.DeviceId)) return;

        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is null) return;

        await clipboard.SetTextAsync(vm.DeviceId);
    }

    // Row template for a single labelled fact.
    private static Control BuildFactRow()
    {
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(2, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(3, GridUnitType.Star))
            },
            Margin = new Thickness(0, 3, 0, 3)
        };

        var label = new TextBlock();
        row.Children.Add(label);
        Grid.SetColumn(label, 0);
        label.Classes.Add("factLabel");
        label.Bind(TextBlock.TextProperty, new Binding("Label"));

        var valuePanel = new StackPanel();
        row.Children.Add(valuePanel);
        Grid.SetColumn(valuePanel, 1);

        var value = new SelectableTextBlock();
        valuePanel.Children.Add(value);
        value.Classes.Add("factValue");
        value.Bind(TextBlock.TextProperty, new Binding("Value"));
        value.Bind(Visual.IsVisibleProperty, new Binding("ShowsPlainValue"));

        var copyField = new CopyField();
        valuePanel.Children.Add(copyField);
        copyField.Bind(CopyField.TextProperty, new Binding("CopyValue"));
        copyField.Bind(CopyField.CopyIdProperty, new Binding("CopyId"));
        copyField.Bind(Visual.IsVisibleProperty, new Binding("ShowsCopyField"));

        var actionButton = new Button();
        valuePanel.Children.Add(actionButton);
        actionButton.Classes.Add("link");
        actionButton.Bind(Visual.IsVisibleProperty, new Binding("ShowsActionButton"));
        actionButton.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));
        actionButton.Bind(Button.CommandProperty, new Binding("Command"));
        var actionText = new TextBlock();
        actionButton.Content = actionText;
        actionText.Bind(TextBlock.TextProperty, new Binding("ActionText"));
        actionText.TextWrapping = TextWrapping.Wrap;

        var note = new TextBlock();
        valuePanel.Children.Add(note);
        note.Classes.Add("small");
        note.Bind(TextBlock.TextProperty, new Binding("ActionText"));
        note.Bind(Visual.IsVisibleProperty, new Binding("ShowsActionNote"));
        note.Margin = new Thickness(0, 2, 0, 2);

        var valueLink = new Button();
        valuePanel.Children.Add(valueLink);
        valueLink.Classes.Add("link");
        valueLink.Bind(Visual.IsVisibleProperty, new Binding("ShowsValueLink"));
        valueLink.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));
        valueLink.Bind(Button.CommandProperty, new Binding("Command"));
        var valueLinkText = new TextBlock();
        valueLink.Content = valueLinkText;
        valueLinkText.Bind(TextBlock.TextProperty, new Binding("Value"));
        valueLinkText.TextWrapping = TextWrapping.Wrap;

        return row;
    }

    // Plain text item template.
    private static Control BuildTextItem()
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding("Text"));
        return text;
    }
}
