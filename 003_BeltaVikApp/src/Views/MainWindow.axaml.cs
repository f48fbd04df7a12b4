/*
 * Creates the main window, loading its markup-declared layout when the window is constructed.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using BeltaVik.App.ViewModels;

namespace BeltaVik.App.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }
}
