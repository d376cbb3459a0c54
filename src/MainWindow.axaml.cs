using System;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using SNMPQueryTool.Avalonia.ViewModels;

namespace SNMPQueryTool.Avalonia;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        // The view model is created here rather than in markup, so every binding in the XAML
        // resolves against this MainViewModel.
        DataContext = new MainViewModel();
        TrySetIcon();
    }

    private void TrySetIcon()
    {
        var assemblyName = System.Reflection.Assembly.GetExecutingAssembly().GetName().Name;
        // Candidates are tried in order, so logo.ico wins over icon.ico; if neither opens or
        // decodes, the exception is swallowed and the default icon stays.
        foreach (var name in new[] { "logo.ico", "icon.ico" })
        {
            try
            {
                using var stream = AssetLoader.Open(new Uri($"avares://{assemblyName}/Assets/{name}"));
                Icon = new WindowIcon(new Bitmap(stream));
                // Stops after the first icon that loads.
                break;
            }
            catch
            {
            }
        }
    }
}
