/*
 * Builds two pieces of the main view in code: a wrap panel whose item width follows the enclosing
 * UserControl's data context, and the control tree for one earlier submission, whose bindings
 * resolve against whatever data context it is given. Translate applies a translated text to any
 * property, whatever form the translation takes.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using BeltaVik.App.Services;
using BeltaVik.App.ViewModels;

namespace BeltaVik.App.Views;

public partial class MainView : UserControl
{
    // Cards wrap at the width the main view model settles on for them.
    private static Panel BuildCardsPanel()
    {
        var panel = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Center };
        // The binding walks up to the nearest UserControl ancestor and reads CardWidth from its
        // DataContext, so the panel only gets a width once it sits inside such a control.
        panel.Bind(WrapPanel.ItemWidthProperty, new Binding("DataContext." + nameof(MainViewModel.CardWidth))
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl),
            },
        });
        return panel;
    }

    // One earlier submission: its address to copy, then when it was made and
    // a way to take it back.
    private static Control BuildSubmission()
    {
        var root = new StackPanel
        {
            Spacing = 4,
            Margin = new Thickness(0, 4, 0, 4),
        };

        var copy = new CopyField
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            MinWidth = 220,
        };
        // These bindings name no source, so Link, CopyAutomationId and the rest are read from the
        // data context the submission inherits.
        copy.Bind(CopyField.TextProperty, new Binding("Link"));
        copy.Bind(CopyField.CopyIdProperty, new Binding("CopyAutomationId"));
        root.Children.Add(copy);

        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
        };
        root.Children.Add(row);

        var when = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        when.Classes.Add("small");
        when.Bind(TextBlock.TextProperty, new Binding("KeptFormatted"));
        row.Children.Add(when);

        var delete = new Button();
        delete.Classes.Add("link");
        Translate(delete, ContentControl.ContentProperty, "SubmissionDelete");
        delete.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));
        delete.Bind(Button.CommandProperty, new Binding("DeleteCommand"));
        row.Children.Add(delete);

        var failed = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        failed.Classes.Add("small");
        Translate(failed, TextBlock.TextProperty, "SubmissionDeleteFailed");
        // The failure text always takes its place in the row but is visible only while Failed is
        // true.
        failed.Bind(Visual.IsVisibleProperty, new Binding("Failed"));
        row.Children.Add(failed);

        return root;
    }

    private static void Translate(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        // The translation may come back as a binding or as a plain value, and each has to be
        // applied differently.
        var value = new TrExtension(key).ProvideValue(null!);
        if (value is BindingBase binding)
        {
            target.Bind(property, binding);
        }
        else
        {
            target.SetValue(property, value);
        }
    }
}
