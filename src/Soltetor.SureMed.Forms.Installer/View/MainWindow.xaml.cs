/*
 * Collects the install path, the existing Tomcat service name and a port choice, passes them to
 * InstallController, and reacts to the result in OnInstallFinished. On load it fills in c:\SureMed
 * when that folder is missing or empty. It also picks the first service whose name contains
 * "tomcat" and hides the service and port rows when there is none. After a successful install, the
 * button switches from install to close and the close confirmation is turned off.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Soltetor.SureMed.Forms.Installer.Controller;
using log4net;

namespace Soltetor.SureMed.Forms.Installer;

/// <summary>
/// Interaction logic for MainWindow.xaml
/// </summary>
public partial class MainWindow : Window
{
    private static readonly ILog _logger =
        LogManager.GetLogger(typeof(MainWindow));

    /// <summary>
    /// Cleared only after a successful install, so closing then skips the Yes/No prompt in
    /// OnClosing.
    /// </summary>
    private bool _confirmationBeforeClose = true;

    public MainWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Auto-detect is selected and the port box hidden once the content first renders; after that,
    /// the radio handlers keep the box's visibility in step.
    /// </summary>
    protected override void OnContentRendered(EventArgs e)
    {
        base.OnContentRendered(e);

        radioPortAutoDetect.IsChecked = true;
        textBoxPortNumber.Visibility = Visibility.Hidden;
    }

    private void OnLoad(object sender, RoutedEventArgs e)
    {
        SetInitialPath();
        SetInitialService();

        textBoxSureMed2Path.Focus();
    }

    private void radioPortAutoDetect_Checked(object sender, RoutedEventArgs e)
    {
        textBoxPortNumber.Visibility = Visibility.Hidden;
    }

    private void radioPortManual_Checked(object sender, RoutedEventArgs e)
    {
        textBoxPortNumber.Visibility = Visibility.Visible;
    }

    public void SetGridEnabled(bool value)
    {
        Grid.IsEnabled = value;
    }

    private void hyperlinkEmail_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        // UseShellExecute lets the operating system open the link, for example a mailto: address,
        // with its default handler.
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri)
        {
            UseShellExecute = true
        });
        e.Handled = true;
    }

    private void buttonInstall_Click(object sender, RoutedEventArgs e)
    {
        // Disabled at once so a second click cannot start another install; it is re-enabled below
        // on a missing path, and OnInstallFinished re-enables it on both outcomes.
        buttonInstallClose.IsEnabled = false;

        string installPath = textBoxSureMed2Path.Text;
        if (string.IsNullOrWhiteSpace(installPath))
        {
            MessageBox.Show("Installation path must be specified", "Installation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            buttonInstallClose.IsEnabled = true;
            return;
        }

        string sureMed1ServiceName = textBoxSureMed1ServiceName.Text;

        // The port text is passed even when auto-detect is selected and the box is hidden.
        InstallController installController = new InstallController(this, installPath, sureMed1ServiceName, textBoxPortNumber.Text);
        installController.Install();
    }

    public void OnInstallFinished(bool success, Exception? ex)
    {
        if (success)
        {
            _logger.Info("SureMed2 Installer");
            buttonInstallClose.Content = "CLOSE";
            // Removing the install handler before adding CloseMainWindow keeps a click on the
            // renamed button from starting another install.
            buttonInstallClose.Click -= buttonInstall_Click;
            buttonInstallClose.Click += CloseMainWindow;
            MessageBox.Show("Installation completed. Please close this application.", "Installation Completed", MessageBoxButton.OK, MessageBoxImage.Information);
            buttonInstallClose.IsEnabled = true;
            _confirmationBeforeClose = false;
        }
        else
        {
            // ex is dereferenced in the message below, so a failure must be reported with a
            // non-null exception.
            _logger.Error(ex);
            buttonInstallClose.IsEnabled = true;
            MessageBox.Show(ex.Message + "\r\n\r\nIf this issue persists, please contact us at:\r\nPhone: 0800 555 0100\r\nEmail: support@vendor.example", "Installation Error", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
    }

    private void ButtonBrowse_Click(object sender, RoutedEventArgs e)
    {
        System.Windows.Forms.FolderBrowserDialog dialog = new();
        // Any result other than Cancel, such as OK, copies the chosen folder into the path box.
        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.Cancel)
        {
            textBoxSureMed2Path.Text = dialog.SelectedPath;
        }
    }

    private void SetInitialPath()
    {
        // For example, a c:\SureMed that holds any file or subfolder leaves the path box as the
        // XAML set it.
        if (!Directory.Exists("c:\\SureMed")
            || !Directory.EnumerateFileSystemEntries("c:\\SureMed").Any())
        {
            textBoxSureMed2Path.Text = "c:\\SureMed";
        }
    }

    private void HideTomcatUi()
    {
        textBoxSureMed1ServiceName.Visibility = Visibility.Hidden;
        labelPort.Visibility = Visibility.Hidden;
        labelSureMed1ServiceName.Visibility = Visibility.Hidden;
        radioPortAutoDetect.Visibility = Visibility.Hidden;
        radioPortManual.Visibility = Visibility.Hidden;
        // Shrinking the window to 270 and collapsing the five tomcat rows to zero height removes
        // the gap the hidden controls would leave.
        Application.Current.MainWindow.MinHeight = 270;
        Application.Current.MainWindow.Height = 270;
        tomcat1.Height = new GridLength(0);
        tomcat2.Height = new GridLength(0);
        tomcat3.Height = new GridLength(0);
        tomcat4.Height = new GridLength(0);
        tomcat5.Height = new GridLength(0);
    }

    private void SetInitialService()
    {
        // The match ignores case, so "Tomcat9" qualifies; when several match, First takes the
        // first in the order GetServices returns them.
        var matchingServices = ServiceController.GetServices().Where(x => x.ServiceName.Contains("tomcat", StringComparison.InvariantCultureIgnoreCase));
        if (matchingServices.Any())
        {
            textBoxSureMed1ServiceName.Text = matchingServices.First().ServiceName;
            return;
        }

        HideTomcatUi();
    }

    private void CloseMainWindow(object sender, EventArgs e)
    {
        Close();
    }

    private void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        if (!_confirmationBeforeClose)
        {
            return;
        }

        // Are you sure?
        if (MessageBox.Show("Do you want to close the installer?", "SureMed Installer", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            // Any answer other than Yes keeps the window open.
            e.Cancel = true;
        }
    }
}
