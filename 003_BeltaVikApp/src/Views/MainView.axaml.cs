/*
 * Builds, in code, the visual card for one check, with every binding path read from whatever data
 * context the card receives. Build nests an outer Border around a single-cell Grid holding the
 * content stack and a sweep overlay. Status flags on the data context toggle style classes on the
 * card. ShowRunning shows placeholders and the overlay, and ShowSettled shows the summary and fact
 * rows. Fact rows come from BuildFactRow through an item template, and the expander header text
 * from Translate.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Path = Avalonia.Controls.Shapes.Path;
using BeltaVik.App.Services;
using BeltaVik.App.ViewModels;

namespace BeltaVik.App.Views
{
    public partial class MainView : UserControl
    {
        private partial class CheckCardBuilder
        {
            /// <summary>
            /// None of these bindings name a source, so they resolve against the card's inherited
            /// data context.
            /// </summary>
            public static object Build(IServiceProvider sp)
            {
                var card = new Border();
                card.Classes.Add("card");
                // Each flag drives its own class independently, so if more than one flag is true
                // the card carries all of the matching classes at once.
                card.BindClass("pending", new Binding("ShowRunning"), null);
                card.BindClass("good", new Binding("IsGood"), null);
                card.BindClass("caution", new Binding("IsCaution"), null);
                card.BindClass("bad", new Binding("IsBad"), null);
                card.BindClass("unknown", new Binding("IsUnknown"), null);
                card.BindClass("info", new Binding("IsInfo"), null);

                // A single-cell grid lets the sweep, added later, sit in the same cell over the
                // content and draw on top of it.
                var root = new Grid();
                card.Child = root;

                var content = new StackPanel();
                root.Children.Add(content);
                content.Spacing = 10;

                var header = new Grid();
                content.Children.Add(header);
                // With Auto,*,Auto the icon and chip keep their natural widths and the title takes
                // whatever width remains between them.
                header.ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto");

                var icon = new Path();
                header.Children.Add(icon);
                Grid.SetColumn(icon, 0);
                icon.Classes.Add("icon");
                icon.Bind(Path.DataProperty, new Binding("Icon"));
                icon.VerticalAlignment = VerticalAlignment.Center;

                var title = new TextBlock();
                header.Children.Add(title);
                Grid.SetColumn(title, 1);
                title.Classes.Add("cardTitle");
                title.Bind(TextBlock.TextProperty, new Binding("Title"));

                var chip = new Border();
                header.Children.Add(chip);
                Grid.SetColumn(chip, 2);
                chip.Classes.Add("chip");
                var tag = new TextBlock();
                chip.Child = tag;
                tag.Bind(TextBlock.TextProperty, new Binding("OutcomeFormatted"));

                // Placeholders follow ShowRunning while summary and facts follow ShowSettled;
                // these are separate flags, so both groups or neither may show.
                var skeletons = new StackPanel();
                content.Children.Add(skeletons);
                skeletons.Spacing = 8;
                skeletons.Bind(Visual.IsVisibleProperty, new Binding("ShowRunning"));

                var skeletonLong = new Border();
                skeletons.Children.Add(skeletonLong);
                skeletonLong.Classes.Add("skeleton");

                var skeletonShort = new Border();
                skeletons.Children.Add(skeletonShort);
                skeletonShort.Classes.Add("skeleton");
                skeletonShort.Classes.Add("short");

                var summary = new TextBlock();
                content.Children.Add(summary);
                summary.Classes.Add("summary");
                summary.Bind(TextBlock.TextProperty, new Binding("Summary"));
                summary.Bind(Visual.IsVisibleProperty, new Binding("ShowSettled"));

                var facts = new ItemsControl();
                content.Children.Add(facts);
                facts.Bind(ItemsControl.ItemsSourceProperty, new Binding("Facts"));
                facts.Bind(Visual.IsVisibleProperty, new Binding("ShowSettled"));
                // The template ignores its item argument; each row gets the FactViewModel as its
                // data context, so BuildFactRow's bindings resolve against that fact.
                facts.ItemTemplate = new FuncDataTemplate<FactViewModel>((fact, scope) => BuildFactRow());

                var whatBox = new Expander();
                content.Children.Add(whatBox);
                whatBox.Classes.Add("explain");
                Translate(whatBox, Expander.HeaderProperty, "WhatIsThis");
                whatBox.Bind(Expander.IsExpandedProperty, new Binding("IsExpanded"));
                // Taking the automation id from the data context lets each card's expander be told
                // apart by UI automation.
                whatBox.Bind(AutomationProperties.AutomationIdProperty, new Binding("ExplainAutomationId"));

                var whatText = new TextBlock();
                whatBox.Content = whatText;
                whatText.Classes.Add("body");
                whatText.FontSize = 14;
                whatText.Bind(TextBlock.TextProperty, new Binding("Explain"));

                // Added to root after content, so this overlay covers the card while ShowRunning
                // is true.
                var sweep = new Border();
                root.Children.Add(sweep);
                sweep.Classes.Add("sweep");
                sweep.Bind(Visual.IsVisibleProperty, new Binding("ShowRunning"));

                return card;
            }
        }
    }
}
