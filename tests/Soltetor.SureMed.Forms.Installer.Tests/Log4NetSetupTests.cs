/*
 * Checks that Log4NetSetup.Setup sends a logged message to logfile.log in the expected line
 * pattern.
 */
using log4net;

namespace Soltetor.SureMed.Forms.Installer.Tests;

public class Log4NetSetupTests
{
    [Fact]
    public void SetupWritesMessagesToLogFileInItsPattern()
    {
        Log4NetSetup.Setup();

        LogManager.GetLogger(typeof(Log4NetSetupTests)).Info("installer started");

        // ReadWrite sharing lets the test read the file while the appender may still hold it open.
        using var stream = new FileStream("logfile.log", FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var log = new StreamReader(stream).ReadToEnd();
        Assert.Matches(@"\[\d+\] INFO Soltetor\.SureMed\.Forms\.Installer\.Tests\.Log4NetSetupTests - method:SetupWritesMessagesToLogFileInItsPattern\(\) -> installer started", log);
    }
}
