/*
 * Performs each step of the install and its rollback against the file system, Windows services and
 * HTTP endpoints. Its only state is the install folder and the old service name passed in at
 * construction. The caller runs the steps in this order: pre-check, download, extract, port
 * update, service registration, stopping the old service, post-check and cleanup. Several steps
 * launch sc.exe or a batch file without waiting for it to exit, and rely on ServiceUtils polling
 * to see the result. Rollback undoes the steps in reverse: it removes the new service, deletes the
 * folder after copying its log into this log, and re-enables the old service.
 */
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Xml.Linq;
using static Soltetor.SureMed.Forms.Installer.Core.Constants;

namespace Soltetor.SureMed.Forms.Installer.Core;

internal class InstallService
{
    private static readonly ILog _logger = LogManager.GetLogger(typeof(InstallService));
    private readonly string _suremed2Path;
    private readonly string _tomcatService;

    public InstallService(string suremed2Path, string tomcatService)
    {
        _suremed2Path = suremed2Path;
        _tomcatService = tomcatService;
    }

    /// <summary>
    /// Each part runs only if its target exists, so this is safe to call after a failure at any
    /// step.
    /// </summary>
    public void Rollback()
    {
        _logger.Warn("Performing rollback");
        if (ServiceUtils.Exists(SUREMED_SERVICE_NAME))
        {
            ServiceUtils.Stop(SUREMED_SERVICE_NAME, SERVICE_STATUS_UPDATE_TIMEOUT_DEFAULT);
            UninstallSureMedService();
        }

        if (Directory.Exists(_suremed2Path))
        {
            // Runs before the folder is deleted, because the deletion removes the service's own
            // log file.
            CaptureSuremedServiceLogFile();
            Directory.Delete(_suremed2Path, true);
        }

        if (!string.IsNullOrEmpty(_tomcatService))
        {
            // Reverses the "disabled" setting applied by StopAndDisableTomcatService. Start then
            // polls until sc.exe has applied the change. If the service is absent, Start throws
            // after its timeout, which fails the rollback.
            ServiceUtils.SetStartType(_tomcatService, "auto");
            ServiceUtils.Start(_tomcatService, SERVICE_STATUS_UPDATE_TIMEOUT_DEFAULT);
        }

        _logger.Warn("Rollback finished");
    }

    private void CaptureSuremedServiceLogFile()
    {
        var logFilePath = Path.Combine(_suremed2Path, "app", "logfile.log");
        _logger.Info($"Finding SM2.0 logfile in {_suremed2Path} - Exists: {File.Exists(logFilePath)}");
        if (!File.Exists(logFilePath))
            return;

        var logFileContent = File.ReadAllText(logFilePath);
        _logger.Error("\r\n\r\n---------- SUREMED SERVICE LOG BEGIN ----------\r\n" + logFileContent + "\r\n---------- SUREMED SERVICE LOG END ----------\r\n\r\n");
    }

    /// <summary>
    /// Wraps every failure, including the already-existing service case, in a PreInstallException
    /// that keeps the inner message.
    /// </summary>
    public void PreInstallCheck()
    {
        try
        {
            CheckEmptyPath();
            CheckDiskSpace();

            if (ServiceUtils.Exists(SUREMED_SERVICE_NAME))
            {
                throw new Exception("SureMedService already exists.");
            }
        }
        catch (Exception ex)
        {
            throw new PreInstallException(ex.Message, ex);
        }
    }

    private void CheckDiskSpace()
    {
        _logger.Info("Checking there's enough disk space in " + _suremed2Path);

        var pathRoot = Path.GetPathRoot(_suremed2Path);
        if (string.IsNullOrWhiteSpace(pathRoot)) throw new Exception("Unable to retrieve drive name for the installation path.");

        var driveInfo = new DriveInfo(pathRoot);
        if (!driveInfo.IsReady) throw new Exception($"Drive: {pathRoot} is currently unavailable.");
        // The message rounds the limit up to whole MB: 367001600 / 1048576 gives exactly 350, so
        // it reports 350 MB.
        if (driveInfo.AvailableFreeSpace < MIN_FREE_SPACE_BYTES) throw new Exception($"There is not enough disk space in drive: {pathRoot}. Minimum required space: {Math.Ceiling(MIN_FREE_SPACE_BYTES / (1.0 * 1024 * 1024))} MB.");

        _logger.Info("There's enough disk space - continuing with installation");
    }

    private void CheckEmptyPath()
    {
        _logger.Info("Checking " + _suremed2Path + " is empty");
        // A missing folder counts as empty. Any file or subfolder fails the check.
        if (!Directory.Exists(_suremed2Path)) return;

        if (Directory.EnumerateFileSystemEntries(_suremed2Path).Any()) throw new Exception($"The installation path ({_suremed2Path}) is not empty.");

        _logger.Info("Path is empty - continuing with installation");
    }

    /// <summary>
    /// Returns empty when idiomPath is blank or missing. Throws ArgumentException when no
    /// server.xml is found; SingleOrDefault throws when more than one is found.
    /// </summary>
    public static string AutoDetectPortNumber(string idiomPath)
    {
        var portNumber = string.Empty;

        if (string.IsNullOrWhiteSpace(idiomPath) || !Directory.Exists(idiomPath))
        {
            _logger.Info($"IdiomForms path {idiomPath} does not exist.");
            return string.Empty;
        }

        _logger.Info("Searching for configuration file: server.xml under " + idiomPath);
        var serverXmlFile = Directory.GetFiles(idiomPath, "server.xml", SearchOption.AllDirectories).SingleOrDefault();
        if (string.IsNullOrWhiteSpace(serverXmlFile)) throw new ArgumentException("IdiomForms path is incorrect.");

        _logger.Info("server.xml found - " + serverXmlFile);
        _logger.Info("Searching for port number configuration section");
        try
        {
            // Takes the first Service element named Catalina, then the first Connector under it
            // whose protocol is absent or lacks "AJP/". For example, AJP/1.3 is skipped and
            // HTTP/1.1 is taken. Any parse failure, including a missing attribute, ends in the
            // catch below.
            portNumber = ((XDocument.Load(serverXmlFile)
                                   .Descendants()
                                   .FirstOrDefault(el => el.Name.LocalName == "Service" && el.Attribute("name").Value == "Catalina")
                                   ?? throw new ApplicationException("Unable to detect port number - 'Service' element not found."))
                                  .Descendants()
                                  .FirstOrDefault(el => el.Name.LocalName == "Connector" && (el.Attribute("protocol") == null || (el.Attribute("protocol") != null && !el.Attribute("protocol").Value.Contains("AJP/"))))
                                  ?? throw new ApplicationException("Unable to detect port number - 'Connector' element not found."))
                                  .Attribute("port")
                                  .Value;
            if (string.IsNullOrWhiteSpace(portNumber))
            {
                throw new ApplicationException("Unable to detect port number");
            }

            _logger.Info("PortNumber found: " + portNumber);
        }
        catch (Exception ex)
        {
            _logger.Error(ex);
            throw new ApplicationException("Unable to detect port number. Please set it manually.");
        }

        return portNumber;
    }

    /// <summary>
    /// Returns silently when the old service does not exist. Otherwise it kills the running
    /// executable, waits for Stopped, and sets the start type so the service stays down after
    /// reboot.
    /// </summary>
    public void StopAndDisableTomcatService(string idiomPath)
    {
        if (!ServiceUtils.Exists(_tomcatService)) return;

        KillTomcatExecutable(idiomPath);

        ServiceUtils.Stop(_tomcatService, SERVICE_STATUS_UPDATE_TIMEOUT_DEFAULT);
        ServiceUtils.SetStartType(_tomcatService, "disabled");
    }

    private static void KillTomcatExecutable(string idiomPath)
    {
        if (string.IsNullOrEmpty(idiomPath)) return;
        try
        {
            var binDirectory = new DirectoryInfo(idiomPath + "\\bin");
            _logger.Info($"Tomcat directory: {binDirectory}");

            // The ? matches one character, e.g. tomcat9.exe. Only the first match is used, and
            // processes are compared by name without extension, ignoring case.
            var tomcatExecutable = binDirectory.GetFiles("tomcat?.exe").FirstOrDefault()?.Name;
            if (string.IsNullOrWhiteSpace(tomcatExecutable))
            {
                _logger.Info($"Tomcat couldn't be found in directory: {binDirectory}");
                return;
            }
            _logger.Info($"Tomcat executable: {tomcatExecutable}");

            foreach (var process in Process.GetProcesses())
            {
                if (string.Compare(process.ProcessName, Path.GetFileNameWithoutExtension(tomcatExecutable), true) == 0)
                {
                    _logger.Info($"Killing process: {process.ProcessName}");
                    process.Kill();
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            // Errors are logged and swallowed, so the stop via sc.exe still follows.
            _logger.Error(ex);
        }
    }

    public string Download(InstallValidator installValidator)
    {
        _logger.Info("Downloading suremed application to " + _suremed2Path);

        var downloadResult = ExternalApiClient.DownloadSureMed();
        if (!downloadResult.IsSuccessStatusCode) throw new Exception($"Error downloading SureMed application ({downloadResult.StatusCode}).");

        _logger.Info("Communication with SoltetorAPI success");

        // GetFileName strips any directory part from the server-supplied name, so the file always
        // lands directly in _suremed2Path.
        var filename = Path.GetFileName(downloadResult.Content.Headers.ContentDisposition.FileName);
        if (string.IsNullOrWhiteSpace(filename) || filename == "." || filename == "..")
            throw new Exception("Invalid file name received for SureMed application.");
        var filepath = Path.Combine(_suremed2Path, filename);

        using MemoryStream ms = new MemoryStream();
        // Both streams are disposed when the method returns, so the file is complete and closed
        // before the validator reopens it.
        using var fs = new FileStream(filepath, FileMode.Create, FileAccess.Write);
        // The whole body is buffered in memory before being written to disk.
        Task.Run(async () => await downloadResult.Content.CopyToAsync(ms)).Wait();
        ms.Position = 0;
        ms.WriteTo(fs);

        _logger.Info("Application successfully downloaded to " + filepath);
        installValidator.DownloadZipPath = filepath;
        installValidator.ContentMD5 = downloadResult.Content.Headers.ContentMD5;
        // HttpHeaders.GetValues throws if a header is absent, so both signature headers are
        // required for Download to succeed.
        installValidator.ContentSignature = downloadResult.Headers.GetValues("ContentSignature").FirstOrDefault();
        installValidator.CertThumbprint = downloadResult.Headers.GetValues("SignatureCertThumbprint").FirstOrDefault();

        return filepath;
    }

    public static Dictionary<string, object?> GetSureMedApplicationSettings(string appSettingsPath)
    {
        // Keeps only the top-level keys as a dictionary; nested sections stay as parsed JSON
        // objects, so they survive re-serialization.
        var settingsParsed = JsonConvert.DeserializeObject<Dictionary<string, object?>>(File.ReadAllText(appSettingsPath));
        if (settingsParsed is null) throw new Exception("Unable to parse SureMed service appsettings.");

        _logger.Info("appsettings.json file found");
        return settingsParsed;
    }

    public string GetSureMedPortNumber()
    {
        _logger.Info("Getting port number from appsettings.json");
        var settingsFilePath = Path.Combine(_suremed2Path, "app", "appsettings.json");
        var settings = GetSureMedApplicationSettings(settingsFilePath);

        // The key lookup is case-sensitive.
        if (!settings.ContainsKey("PortNumber")) throw new Exception("Unable to find PortNumber configuration.");
        return settings["PortNumber"].ToString();
    }

    /// <summary>
    /// The port is stored as a string; a numeric value such as 8080 becomes "8080". The file is
    /// rewritten in indented form.
    /// </summary>
    public void UpdateSureMedServicePort(string portNumber)
    {
        _logger.Info("Updating port number in appsettings.json");
        if (string.IsNullOrEmpty(portNumber))
        {
            _logger.Info("No valid port detected");
            return;
        }

        var settingsFilePath = Path.Combine(_suremed2Path, "app", "appsettings.json");
        var settings = GetSureMedApplicationSettings(settingsFilePath);

        if (!settings.ContainsKey("PortNumber")) throw new Exception("Unable to find PortNumber configuration.");
        settings["PortNumber"] = portNumber;

        var contentToWrite = JsonConvert.SerializeObject(settings, Formatting.Indented);
        File.WriteAllText(settingsFilePath, contentToWrite);

        _logger.Info("Port number successfully updated to " + portNumber);
    }

    public void InstallSureMedService()
    {
        _logger.Info("Installing suremed service");
        var binPath = Path.Combine(_suremed2Path, "app", "Soltetor.SureMed.Forms.Web.exe");
        Process p = new Process();
        // sc.exe is not awaited. ServiceUtils.Start later polls until the service exists, and
        // start=delayed-auto sets the boot-time start mode.
        p.StartInfo = new ProcessStartInfo("sc.exe", ["create", SUREMED_SERVICE_NAME, "start=delayed-auto", "binPath=\"" + binPath + "\""]);
        p.StartInfo.CreateNoWindow = true;
        p.StartInfo.UseShellExecute = false;
        p.Start();

        _logger.Info("SureMedService installed with binPath=" + binPath);
    }

    private static void UninstallSureMedService()
    {
        _logger.Info("Uninstalling suremed service");
        Process p = new Process();
        p.StartInfo = new ProcessStartInfo("sc.exe", "delete " + SUREMED_SERVICE_NAME);
        p.StartInfo.CreateNoWindow = true;
        p.StartInfo.UseShellExecute = false;
        p.Start();

        _logger.Info("SureMedService Uninstalled");
    }

    /// <summary>
    /// With no port passed in, it reads the one left in appsettings.json. It fails on a non-success
    /// HTTP status or when the reply reports DbSuccess false.
    /// </summary>
    public void PostInstallCheck(string portNumber)
    {
        if (string.IsNullOrEmpty(portNumber))
        {
            portNumber = GetSureMedPortNumber();
        }

        _logger.Info("Performing post-installation check");
        var pingResult = ExternalApiClient.PingSureMed(portNumber);

        if (!pingResult.IsSuccessStatusCode)
        {
            _logger.Error($"PING RESULT NOT OK - {pingResult.StatusCode} {pingResult.ReasonPhrase}");
            throw new Exception("SureMedService post-installation validation failed.");
        }

        var pingRaw = pingResult.Content.ReadAsStringAsync().Result;
        var pingParsed = JsonConvert.DeserializeObject<SureMedServicePingResult>(pingRaw);
        if (!pingParsed.DbSuccess)
        {
            _logger.Error("PING RESULT NOT OK - " + pingRaw);
            throw new Exception("Constants.SureMedService post-installation validation failed.");
        }

        _logger.Info("Post-installation check finished");
    }

    private static void RemoveSureMedZip(string zipPath)
    {
        _logger.Info("Deleting zip file: " + zipPath);
        if (File.Exists(zipPath)) File.Delete(zipPath);
        _logger.Info("Zip file deleted successfully");
    }

    /// <summary>
    /// Stop throws after its timeout when the old service is missing. SingleOrDefault fails when
    /// zero or several service.bat files are found. Every failure ends up in CleanUp's catch.
    /// </summary>
    private void UninstallTomcat(string suremed1Path)
    {
        _logger.Info("Removing Tomcat");
        ServiceUtils.Stop(_tomcatService, SERVICE_STATUS_UPDATE_TIMEOUT_DEFAULT);

        var tomcatUninstallBat = Directory.GetFiles(suremed1Path, "service.bat", SearchOption.AllDirectories).SingleOrDefault();
        if (string.IsNullOrWhiteSpace(tomcatUninstallBat)) throw new Exception("Unable to uninstall IdiomForms and Tomcat service.");

        _logger.Info($"service.bat file found: {tomcatUninstallBat}");

        // Runs "service.bat remove <name>" from the batch file's own folder and does not wait for
        // it to finish.
        var info = new ProcessStartInfo { FileName = tomcatUninstallBat, Arguments = $"remove {_tomcatService}", WorkingDirectory = Path.GetDirectoryName(tomcatUninstallBat), CreateNoWindow = true, UseShellExecute = false };
        _logger.Info($"Calling service.bat remove {_tomcatService}");
        new Process() { StartInfo = info }.Start();
        _logger.Info($"Successfully executed service.bat remove {_tomcatService} command");
    }

    /// <summary>
    /// Every error is only logged as a warning, so cleanup never fails the install. If the zip
    /// removal throws, UninstallTomcat is skipped.
    /// </summary>
    public void CleanUp(string zipPath, string suremed1Path)
    {
        try
        {
            RemoveSureMedZip(zipPath);
            UninstallTomcat(suremed1Path);
        }
        catch (Exception ex)
        {
            _logger.Warn(ex);
        }
    }
}
