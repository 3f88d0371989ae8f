/*
 * Registers the Syncfusion license before base WPF startup runs, then sets up log4net file logging
 * once that startup has finished.
 */
using System.Windows;
using Syncfusion.Licensing;

namespace Soltetor.SureMed.Forms.Installer;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        SyncfusionLicenseProvider.RegisterLicense("YOUR-SYNCFUSION-LICENSE-KEY");
        base.OnStartup(e);

        Log4NetSetup.Setup();
    }
}
