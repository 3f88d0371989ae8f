/*
 * Runs the install on a background worker and rolls it back on a second worker when the install
 * fails with an InstallException. Install shows the progress window, disables the main window's
 * grid and starts the install worker. InstallNewThread calls the InstallService steps in a fixed
 * order and reports progress before each phase. Each progress report moves the window to its next
 * stage. InstallCompleted either closes the window and reports the result to the main window, or
 * starts the rollback worker, whose completion handler reports the final failure.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Windows;
using System.Windows.Threading;
using Soltetor.SureMed.Forms.Installer.Core;
using log4net;

namespace Soltetor.SureMed.Forms.Installer.Controller;

internal class InstallController
{
    private static readonly ILog _logger = LogManager.GetLogger(typeof(InstallController));
    private readonly InstallWindow _installWindow;
    private readonly MainWindow _mainWindow;
    private readonly InstallService _installService;
    private readonly BackgroundWorker _backgroundInstall = new BackgroundWorker();
    private readonly BackgroundWorker _backgroundRollback = new BackgroundWorker();
    /// <summary>
    /// Holds the install failure while the rollback worker runs, so RollbackCompleted can report it
    /// or merge it with a rollback error.
    /// </summary>
    private Exception _installException;
    private bool _checkProgressDone;
    /// <summary>
    /// Stage flags read and set only by Progress: each progress report flips the first flag that is
    /// still false, in the order declared here.
    /// </summary>
    private bool _downloadProgressDone;
    private bool _installProgressDone;
    private bool _serviceProgressDone;
    private bool _cleanupProgressDone;
    /// <summary>
    /// Not readonly: InstallNewThread replaces a blank value with the auto-detected port, and that
    /// port may itself be empty.
    /// </summary>
    private string _portNumber;
    private readonly string _suremed2Path;
    private readonly string _tomcatService;

    /// <summary>
    /// Creates the progress window, owned by the parent's window, and wires both workers; nothing
    /// runs until Install is called.
    /// </summary>
    public InstallController(MainWindow parent, string suremed2Path, string tomcatService, string portNumber)
    {
        _mainWindow = parent;
        _installWindow = new InstallWindow();
        _installWindow.Owner = Window.GetWindow(parent);
        _installService = new InstallService(suremed2Path, tomcatService);
        _suremed2Path = suremed2Path;
        _tomcatService = tomcatService;
        _portNumber = portNumber;
        _backgroundInstall.WorkerReportsProgress = true;
        _backgroundInstall.ProgressChanged += ProgressChanged;
        _backgroundInstall.DoWork += InstallNewThread;
        _backgroundInstall.RunWorkerCompleted += InstallCompleted;
        _backgroundRollback.WorkerReportsProgress = true;
        _backgroundRollback.DoWork += RollbackNewThread;
        _backgroundRollback.RunWorkerCompleted += RollbackCompleted;
    }

    /// <summary>
    /// Runs on the worker thread. The six ReportProgress calls match the six branches of Progress
    /// in order: check, download, extract, service, cleanup and finished.
    /// </summary>
    private void InstallNewThread(object sender, DoWorkEventArgs e)
    {
        // Thrown before any progress report or change; an ArgumentException is not an
        // InstallException, so InstallCompleted closes without rolling back.
        if (string.IsNullOrWhiteSpace(_suremed2Path))
            throw new ArgumentException(nameof(_suremed2Path));

        _backgroundInstall.ReportProgress(0);
        // This call sits outside the try, so its exceptions reach InstallCompleted without being
        // wrapped in InstallException.
        _installService.PreInstallCheck();

        try
        {
            // Empty when _tomcatService is empty. AutoDetectPortNumber then returns empty, and the
            // port in appsettings.json is left unchanged.
            var idiomPath = ServiceUtils.GetIdiomPath(_tomcatService);
            if (string.IsNullOrWhiteSpace(_portNumber))
            {
                _portNumber = InstallService.AutoDetectPortNumber(idiomPath);
            }
            _logger.Info($"\r\nPerforming installation with the following parameters. \r\nsuremed2Path: {_suremed2Path}\r\nsuremed1ServiceName: {_tomcatService}\r\nsuremed1Path: {idiomPath}\r\nportNumber: {_portNumber}");

            _backgroundInstall.ReportProgress(0);
            // Download writes the archive into this folder, so the folder must exist first.
            Directory.CreateDirectory(_suremed2Path);

            var installValidator = new InstallValidator();
            var zipPath = _installService.Download(installValidator);
            _logger.Info("Checking installer integrity");
            // Throws on a checksum or signature mismatch before extraction, so nothing from an
            // unverified archive is unpacked.
            installValidator.CheckInstallerIntegrity();
            _logger.Info("Installer integrity is good");

            _backgroundInstall.ReportProgress(0);
            _logger.Info("Extracting ZIP to " + _suremed2Path);
            // Overwrite is on. The archive itself sits in the target folder and is removed later
            // by CleanUp.
            ZipFile.ExtractToDirectory(zipPath, _suremed2Path, true);
            _logger.Info("Files successfully extracted");

            _backgroundInstall.ReportProgress(0);
            // Must follow extraction, which provides app/appsettings.json, and must come before
            // the service is registered and started.
            _installService.UpdateSureMedServicePort(_portNumber);
            _installService.InstallSureMedService();
            // The port given to the new service was read from the old service's server.xml, so the
            // old service is stopped and disabled before the new one starts.
            _installService.StopAndDisableTomcatService(idiomPath);
            // Waits up to 30 seconds for the service registered by the asynchronous sc.exe call to
            // appear and then to reach Running.
            ServiceUtils.Start(Constants.SUREMED_SERVICE_NAME, Constants.SERVICE_STATUS_UPDATE_TIMEOUT_LONG);
            _installService.PostInstallCheck(_portNumber);

            _backgroundInstall.ReportProgress(0);
            // CleanUp logs and swallows its own errors, so the final progress report always
            // follows it.
            _installService.CleanUp(zipPath, idiomPath);
            _backgroundInstall.ReportProgress(0);
        }
        catch (Exception ex)
        {
            // Any failure after the pre-install check becomes an InstallException, which
            // InstallCompleted answers with a rollback.
            throw new InstallException("Installation failed. " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Calling this again while the install worker is still busy makes RunWorkerAsync throw.
    /// </summary>
    public void Install()
    {
        Show();
        _backgroundInstall.RunWorkerAsync();
    }

    private void RollbackNewThread(object sender, DoWorkEventArgs e)
    {
        _installService.Rollback();
    }

    /// <summary>
    /// After an InstallException the window stays open and the rollback worker starts. On any other
    /// error, or on success, the window closes and the result goes straight to the main window.
    /// </summary>
    private void InstallCompleted(object sender, RunWorkerCompletedEventArgs e)
    {
        if (e.Error != null)
        {
            if (e.Error is InstallException)
            {
                _installException = e.Error;
                _backgroundRollback.RunWorkerAsync();
                return;
            }
            Close();
            _mainWindow.OnInstallFinished(false, e.Error);
        }
        else
        {
            Close();
            _mainWindow.OnInstallFinished(true, null);
        }
    }

    /// <summary>
    /// If the rollback fails too, the message joins both texts and the inner AggregateException
    /// holds both exceptions.
    /// </summary>
    private void RollbackCompleted(object sender, RunWorkerCompletedEventArgs e)
    {
        Close();
        if (e.Error != null)
            _installException = new InstallException($"{_installException.Message}\r\nRollback failed. {e.Error.Message}", new AggregateException(_installException, e.Error));
        _mainWindow.OnInstallFinished(false, _installException);
    }

    private void ProgressChanged(object sender, ProgressChangedEventArgs e)
    {
        Progress();
    }

    private void Show()
    {
        _mainWindow.SetGridEnabled(false);
        _installWindow.Show();
    }

    private void Close()
    {
        _mainWindow.SetGridEnabled(true);
        _installWindow.Close();
    }

    /// <summary>
    /// The lock keeps each flag check and its update together. The percentage in the event is
    /// ignored; only the number of calls matters.
    /// </summary>
    private void Progress()
    {
        lock (_installWindow)
        {
            if (!_checkProgressDone)
            {
                ShowCheckProgress();
            }
            else if (!_downloadProgressDone)
            {
                ShowDownloadProgress();
            }
            else if (!_installProgressDone)
            {
                ShowInstallProgress();
            }
            else if (!_serviceProgressDone)
            {
                ShowServiceProgress();
            }
            else if (!_cleanupProgressDone)
            {
                ShowCleanupProgress();
            }
            else
            {
                ShowFinished();
            }
        }
    }

    private void ShowCheckProgress()
    {
        _installWindow.ShowCheckProgress();
        _checkProgressDone = true;
    }

    private void ShowDownloadProgress()
    {
        _installWindow.ShowDownloadProgress();
        _downloadProgressDone = true;
    }

    private void ShowInstallProgress()
    {
        _installWindow.ShowSuremedProgress();
        _installProgressDone = true;
    }

    private void ShowServiceProgress()
    {
        _installWindow.ShowServiceProgress();
        _serviceProgressDone = true;
    }

    private void ShowCleanupProgress()
    {
        _installWindow.ShowCleanupProgress();
        _cleanupProgressDone = true;
    }

    /// <summary>
    /// Final stage. Any further report repeats it.
    /// </summary>
    private void ShowFinished()
    {
        _installWindow.ShowFinished();
    }
}
