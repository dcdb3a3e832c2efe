using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using SpeakerSync.Services;
using SpeakerSync.ViewModels;

namespace SpeakerSync.Views;

/// <summary>
/// The window. Everything it shows and does is MainViewModel's; this only joins what the view model
/// leaves to a window: whether it's shown, the tray, the lesson, the unlock row and the title bar.
/// </summary>
public partial class MainWindow : Window
{
    private readonly MainViewModel model;

    public MainWindow(MainViewModel model)
    {
        InitializeComponent();
        DataContext = this.model = model;
        IsVisibleChanged += (_, _) => model.WindowShown = IsVisible;
        model.LicenceRequested += ShowUnlock;
        model.TrialRanOut += ShowUnlock;
        // The title bar can be coloured only once the window has a handle.
        SourceInitialized += (_, _) => WindowFrame.Match(this, App.IsDark);
        Loaded += (_, _) =>
        {
            if (!model.Onboarded)
                model.ShowLesson();
        };
    }

    /// <summary>Brings the window up with the unlock row open, from the tray too.</summary>
    private void ShowUnlock()
    {
        ((App)Application.Current).ShowWindow();
        Tabs.SelectedItem = MainTab;
        UnlockRow.IsExpanded = true;
        UnlockRow.BringIntoView();
    }

    /// <summary>The lesson shows on the Speakers tab, so Help's "Show the lesson again" brings that tab up.</summary>
    private void ShowLessonTab(object sender, RoutedEventArgs e) => Tabs.SelectedItem = MainTab;

    /// <summary>Windows' own settings can change the start-up entry meanwhile, so Settings reads it again when shown.</summary>
    private void TabChanged(object sender, SelectionChangedEventArgs e)
    {
        if (e.Source == Tabs && Tabs.SelectedItem == SettingsTab)
            model.RefreshStartup();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        // Closing to the tray hides the window and keeps playing; the tip says so once.
        if (model.CloseToTray && !App.Quitting)
        {
            e.Cancel = true;
            Hide();
            if (model.TakeTrayTip())
                ((App)Application.Current).TrayTip("SpeakerSync keeps playing here. Open or quit it from this icon.");
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        // Closing the window quits, unless it closed because SpeakerSync is quitting already.
        if (!App.Quitting)
            ((App)Application.Current).Quit();
    }
}
