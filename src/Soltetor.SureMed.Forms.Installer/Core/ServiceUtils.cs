/*
 * Static helpers for Windows services. Lookups use ServiceController. A service's executable path
 * comes from WMI, with wmic as a fallback. Start, stop and start-type changes launch sc.exe
 * without waiting for it. Start and Stop then poll once per second, for up to their timeout in
 * seconds, until the service exists, is not disabled, or reaches the wanted status.
 */
using log4net;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.ServiceProcess;
using System.Threading;

namespace Soltetor.SureMed.Forms.Installer.Core;

internal static class ServiceUtils
{
    private static readonly ILog _logger = LogManager.GetLogger(typeof(ServiceUtils));

    public static bool Exists(string serviceName)
    {
        // Matching ignores case.
        return ServiceController.GetServices().SingleOrDefault(s => s.ServiceName.Equals(serviceName, StringComparison.OrdinalIgnoreCase)) != null;
    }

    /// <summary>
    /// Example: C:\X\bin\tomcat9.exe becomes C:\X\bin, then C:\X\bin\.., and finally the full path
    /// C:\X.
    /// </summary>
    public static string GetIdiomPath(string tomcatService)
    {
        if (string.IsNullOrEmpty(tomcatService)) return string.Empty;
        return GetBinPath(tomcatService)
                .Then(Path.GetDirectoryName)
                .Then(p => Path.Combine(p, ".."))
                .Then(Path.GetFullPath);
    }

    public static string GetBinPath(string serviceName)
    {
        _logger.Info("Getting service path for " + serviceName);
        if (!Exists(serviceName)) return string.Empty;

        try
        {
            using var wmiObject = new ManagementObject($"Win32_Service.Name='{serviceName}'");
            wmiObject.Get();
            var pathname = wmiObject["PathName"].ToString();

            var extensionExe = ".exe";
            // Cuts PathName after the last ".exe" to drop arguments, then removes quotes. Example:
            // "C:\X\bin\t.exe" //RS//svc becomes C:\X\bin\t.exe.
            var pathNoArguments = pathname.Substring(0, pathname.LastIndexOf(extensionExe) + extensionExe.Length).Replace("\"", "").Trim();
            if (string.IsNullOrWhiteSpace(pathNoArguments)) throw new Exception("Unable to find executable path for " + serviceName);
            _logger.Info($"Successfully retrieved path for {serviceName} ({pathNoArguments})");

            return pathNoArguments;
        }
        catch (Exception ex)
        {
            _logger.Error(ex);

            // Let's try another approach just in case
            _logger.Warn("Unable to get binPath for Tomcat. Trying again using wmic");
            Process getTomcatPath = new Process();
            getTomcatPath.StartInfo = new ProcessStartInfo("wmic", "service " + serviceName + " get PathName");
            getTomcatPath.StartInfo.CreateNoWindow = true;
            getTomcatPath.StartInfo.RedirectStandardOutput = true;
            getTomcatPath.StartInfo.UseShellExecute = false;
            getTomcatPath.Start();

            string wmicOutput = getTomcatPath.StandardOutput.ReadToEnd();
            // With quotes, element 1 is the text inside the first pair of quotes. Without quotes,
            // element 1 is the second space-separated token, after the PathName header.
            string[] splittedString = wmicOutput.Split('"');
            if (splittedString.Length == 1) splittedString = wmicOutput.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (splittedString.Length == 1) throw new Exception("Unable to find executable path for " + serviceName);

            string pathname = splittedString[1].Trim();
            if (string.IsNullOrWhiteSpace(pathname)) throw new Exception("Unable to find executable path for " + serviceName);
            _logger.Info($"Successfully retrieved path for {serviceName} ({pathname})");

            return pathname;
        }
    }

    /// <summary>
    /// Polls until the service exists and is no longer disabled, because the sc.exe calls that
    /// create it or change its start type may still be running. WaitForStatus throws if Running is
    /// not reached within the timeout.
    /// </summary>
    public static void Start(string serviceName, int timeout)
    {
        _logger.Info("Starting " + serviceName);
        WaitUntilExist(serviceName, timeout);
        WaitUntilNotDisabled(serviceName, timeout);

        new Process()
        {
            StartInfo = new ProcessStartInfo("sc.exe", "start " + serviceName) { CreateNoWindow = true, UseShellExecute = false }
        }.Start();

        ServiceController sc = new ServiceController(serviceName);
        _logger.Info("Waiting " + serviceName + " to be fully started");
        sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(timeout));
        _logger.Info(serviceName + " successfully started");
    }

    public static void Stop(string serviceName, int timeout)
    {
        _logger.Info("Stopping " + serviceName);
        WaitUntilExist(serviceName, timeout);
        Process p = new Process();
        p.StartInfo = new ProcessStartInfo("sc.exe", "stop " + serviceName);
        p.StartInfo.CreateNoWindow = true;
        p.StartInfo.UseShellExecute = false;
        p.Start();

        ServiceController sc = new ServiceController(serviceName);
        _logger.Info("Waiting " + serviceName + " to be fully stopped");
        sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(timeout));
        _logger.Info(serviceName + " successfully stopped");
    }

    public static void SetStartType(string serviceName, string startType)
    {
        _logger.Info($"Updating {serviceName} startType to {startType}");
        Process p = new Process();
        p.StartInfo = new ProcessStartInfo("sc.exe");
        p.StartInfo.ArgumentList.Add("config");
        p.StartInfo.ArgumentList.Add(serviceName ?? string.Empty);
        // "start=" and its value go in as separate arguments, in the form sc.exe expects. A null
        // value is passed as an empty string.
        p.StartInfo.ArgumentList.Add("start=");
        p.StartInfo.ArgumentList.Add(startType ?? string.Empty);
        p.StartInfo.CreateNoWindow = true;
        p.StartInfo.UseShellExecute = false;
        p.Start();
        _logger.Info($"Successfully set startType for {serviceName}");
    }

    private static void WaitUntilExist(string serviceName, int timeout)
    {
        // At most timeout sleeps of one second each, e.g. 30 for the long timeout, then one last
        // check that throws. A timeout of 0 means a single check.
        for (var i = 0; !Exists(serviceName) && i < timeout; i++)
        {
            _logger.Info($"Waiting for the existence of {serviceName} ({i})");
            Thread.Sleep(TimeSpan.FromSeconds(1));
        }

        if (!Exists(serviceName)) throw new Exception($"Service {serviceName} doesn't exist.");
    }

    private static void WaitUntilNotDisabled(string serviceName, int timeout)
    {
        // Builds a new controller for each check, so the start type is read again every time.
        Func<string, bool> isServiceDisabled = p => new ServiceController(p).StartType == ServiceStartMode.Disabled;
        for (var i = 0; isServiceDisabled.Invoke(serviceName) && i < timeout; i++)
        {
            _logger.Info($"Waiting for the startype of {serviceName} to NOT be disabled ({i})");
            Thread.Sleep(TimeSpan.FromSeconds(1));
        }
        if (isServiceDisabled.Invoke(serviceName)) throw new Exception($"Service {serviceName} is still disabled");
    }
}
