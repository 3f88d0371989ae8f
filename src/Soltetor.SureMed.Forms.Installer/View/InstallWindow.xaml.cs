/*
 * Shows installation as five stages: check, download, SureMed, service and cleanup. Each stage has
 * a progress indicator and a done mark. Each Show method marks the previous stage done and shows
 * only its own stage's progress indicator, ending with ShowFinished. Done marks are never hidden
 * once shown, and calling the methods out of order leaves a skipped stage's done mark hidden. The
 * window also sets Topmost again whenever it loses keyboard focus.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Soltetor.SureMed.Forms.Installer;

/// <summary>
/// Interaction logic for InstallWindow.xaml
/// </summary>
public partial class InstallWindow : Window
{
    /// <summary>
    /// Starts with every indicator hidden, so nothing shows until the first Show call.
    /// </summary>
    public InstallWindow()
    {
        InitializeComponent();
        CheckProgress.Visibility = Visibility.Hidden;
        DownloadProgress.Visibility = Visibility.Hidden;
        SuremedProgress.Visibility = Visibility.Hidden;
        ServiceProgress.Visibility = Visibility.Hidden;
        CleanupProgress.Visibility = Visibility.Hidden;
        CheckDone.Visibility = Visibility.Hidden;
        DownloadDone.Visibility = Visibility.Hidden;
        SuremedDone.Visibility = Visibility.Hidden;
        ServiceDone.Visibility = Visibility.Hidden;
        CleanupDone.Visibility = Visibility.Hidden;

        // Puts every done mark in grid column 3, whatever column the XAML assigns, so each mark
        // sits in a fixed column of its stage's row.
        Grid.SetColumn(CheckDone, 3);
        Grid.SetColumn(DownloadDone, 3);
        Grid.SetColumn(SuremedDone, 3);
        Grid.SetColumn(ServiceDone, 3);
        Grid.SetColumn(CleanupDone, 3);
    }

    /// <summary>
    /// As the first stage, this has no earlier done mark to reveal; it only shows the check
    /// progress indicator.
    /// </summary>
    public void ShowCheckProgress()
    {
        CheckProgress.Visibility = Visibility.Visible;
        DownloadProgress.Visibility = Visibility.Hidden;
        SuremedProgress.Visibility = Visibility.Hidden;
        ServiceProgress.Visibility = Visibility.Hidden;
        CleanupProgress.Visibility = Visibility.Hidden;
    }

    public void ShowDownloadProgress()
    {
        CheckDone.Visibility = Visibility.Visible;
        CheckProgress.Visibility = Visibility.Hidden;
        DownloadProgress.Visibility = Visibility.Visible;
        SuremedProgress.Visibility = Visibility.Hidden;
        ServiceProgress.Visibility = Visibility.Hidden;
        CleanupProgress.Visibility = Visibility.Hidden;
    }

    public void ShowSuremedProgress()
    {
        DownloadDone.Visibility = Visibility.Visible;
        CheckProgress.Visibility = Visibility.Hidden;
        DownloadProgress.Visibility = Visibility.Hidden;
        SuremedProgress.Visibility = Visibility.Visible;
        ServiceProgress.Visibility = Visibility.Hidden;
        CleanupProgress.Visibility = Visibility.Hidden;
    }

    public void ShowServiceProgress()
    {
        SuremedDone.Visibility = Visibility.Visible;
        CheckProgress.Visibility = Visibility.Hidden;
        DownloadProgress.Visibility = Visibility.Hidden;
        SuremedProgress.Visibility = Visibility.Hidden;
        ServiceProgress.Visibility = Visibility.Visible;
        CleanupProgress.Visibility = Visibility.Hidden;
    }

    public void ShowCleanupProgress()
    {
        ServiceDone.Visibility = Visibility.Visible;
        CheckProgress.Visibility = Visibility.Hidden;
        DownloadProgress.Visibility = Visibility.Hidden;
        SuremedProgress.Visibility = Visibility.Hidden;
        ServiceProgress.Visibility = Visibility.Hidden;
        CleanupProgress.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Unlike the other stages, this shows no progress indicator, only the last done mark, which
    /// leaves all five marks visible after a full run.
    /// </summary>
    public void ShowFinished()
    {
        CleanupDone.Visibility = Visibility.Visible;
        CheckProgress.Visibility = Visibility.Hidden;
        DownloadProgress.Visibility = Visibility.Hidden;
        SuremedProgress.Visibility = Visibility.Hidden;
        ServiceProgress.Visibility = Visibility.Hidden;
        CleanupProgress.Visibility = Visibility.Hidden;
    }

    // Forces window to stay on top
    private void Window_PreviewLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        ((Window)sender).Topmost = true;
    }
}
