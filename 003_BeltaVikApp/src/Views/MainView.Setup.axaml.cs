/*
 * Builds the main view's item templates in code rather than in markup. The constructor loads the
 * markup first. It then looks up each named list and gives it a factory that builds one control
 * tree per item. Every binding in the built rows has no source, so it resolves against the item
 * that the row displays. In a fact row, the visibility flags on that item decide which of the
 * stacked value controls appear.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using BeltaVik.App.ViewModels;

namespace BeltaVik.App.Views;

public partial class MainView : UserControl
{
    /// <summary>
    /// These attributes repeat those on InitializeComponent, so the trimming and dynamic-code
    /// warnings pass on to whoever constructs the view.
    /// </summary>
    [RequiresUnreferencedCode("Avalonia XAML loading uses reflection for control instantiation")]
    [RequiresDynamicCode("Avalonia XAML loading may require runtime code generation")]
    public MainView()
    {
        // This must run before the lookups below, because the named lists exist only once the
        // markup has been loaded.
        InitializeComponent();
        // A FuncDataTemplate matches only items of its type argument. Its factory runs for each
        // realized item, so no two items share controls.
        Resources["CardTemplate"] = new FuncDataTemplate<CardViewModel>((_, _) => (Control)CheckCardBuilder.Build(null!));
        // The named lists, found by name: this InitializeComponent only loads the markup.
        this.Get<ItemsControl>("PathList").ItemTemplate = new FuncDataTemplate<PathNodeViewModel>((_, _) => BuildHopSection());
        this.Get<ItemsControl>("GroupList").ItemTemplate = new FuncDataTemplate<PathNodeViewModel>((_, _) => BuildGroup());
        var uses = this.Get<ItemsControl>("UseList");
        // Replaces the list's default panel. BuildCardsPanel is called whenever the list needs a
        // panel.
        uses.ItemsPanel = new FuncTemplate<Panel?>(BuildCardsPanel);
        uses.ItemTemplate = new FuncDataTemplate<UseViewModel>((_, _) => BuildUseCard());
        this.Get<ItemsControl>("SharedList").ItemTemplate = new FuncDataTemplate<SubmissionViewModel>((_, _) => BuildSubmission());
    }

    [RequiresUnreferencedCode("Avalonia XAML loading uses reflection for control instantiation")]
    [RequiresDynamicCode("Avalonia XAML loading may require runtime code generation")]
    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);

    // Row template for a single labelled fact.
    private static Control BuildFactRow()
    {
        // The star widths split the row 2:3. At 500 px, the label gets 200 and the value column
        // gets 300.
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
        // With no explicit source, this path is read from the row's DataContext, which is the fact
        // item.
        label.Bind(TextBlock.TextProperty, new Binding("Label"));

        // Several alternative renderings of the value are stacked here. Each one is shown only
        // when its flag binding is true, and a hidden child takes no space.
        var valuePanel = new StackPanel();
        row.Children.Add(valuePanel);
        Grid.SetColumn(valuePanel, 1);

        // SelectableTextBlock lets the user select the text, which a plain TextBlock does not.
        var value = new SelectableTextBlock();
        valuePanel.Children.Add(value);
        value.Classes.Add("factValue");
        value.Bind(TextBlock.TextProperty, new Binding("Value"));
        value.Bind(Visual.IsVisibleProperty, new Binding("ShowValue"));

        var copyField = new CopyField();
        valuePanel.Children.Add(copyField);
        copyField.Bind(CopyField.TextProperty, new Binding("CopyText"));
        copyField.Bind(CopyField.CopyIdProperty, new Binding("CopyAutomationId"));
        copyField.Bind(Visual.IsVisibleProperty, new Binding("ShowCopy"));

        // This button and valueLink share the same automation id and command. They differ only in
        // the caption (Source here, Value there) and in their visibility flag.
        var actionButton = new Button();
        valuePanel.Children.Add(actionButton);
        actionButton.Classes.Add("link");
        actionButton.Bind(Visual.IsVisibleProperty, new Binding("ShowSource"));
        actionButton.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));
        actionButton.Bind(Button.CommandProperty, new Binding("OpenCommand"));
        var actionText = new TextBlock();
        actionButton.Content = actionText;
        actionText.Bind(TextBlock.TextProperty, new Binding("Source"));
        actionText.TextWrapping = TextWrapping.Wrap;

        var note = new TextBlock();
        valuePanel.Children.Add(note);
        note.Classes.Add("small");
        // Shows the same Source text as the button above, but without a command, when ShowNote is
        // set.
        note.Bind(TextBlock.TextProperty, new Binding("Source"));
        note.Bind(Visual.IsVisibleProperty, new Binding("ShowNote"));
        note.Margin = new Thickness(0, 2, 0, 2);

        var valueLink = new Button();
        valuePanel.Children.Add(valueLink);
        valueLink.Classes.Add("link");
        valueLink.Bind(Visual.IsVisibleProperty, new Binding("ShowPlainLink"));
        valueLink.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));
        valueLink.Bind(Button.CommandProperty, new Binding("OpenCommand"));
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
        // Reads the item's Text property through the DataContext.
        text.Bind(TextBlock.TextProperty, new Binding("Text"));
        return text;
    }
}
