/*
 * Configures log4net in code rather than from a config file, sending every logger's Info-and-above
 * messages to logfile.log.
 */
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;

namespace Soltetor.SureMed.Forms.Installer;

internal static class Log4NetSetup
{
    public static void Setup()
    {
        PatternLayout patternLayout = new()
        {
            ConversionPattern = "%date [%thread] %level %logger - method:%method() -> %message%newline"
        };
        // Options set through properties take effect only after ActivateOptions is called.
        patternLayout.ActivateOptions();

        // Composite mode rolls the file by date and also when it passes 10MB, keeping at most 5
        // backups; StaticLogFileName keeps the active file named logfile.log.
        RollingFileAppender roller = new()
        {
            File = "logfile.log",
            AppendToFile = true,
            RollingStyle = RollingFileAppender.RollingMode.Composite,
            MaxSizeRollBackups = 5,
            MaximumFileSize = "10MB",
            StaticLogFileName = true,
            Layout = patternLayout
        };
        roller.ActivateOptions();

        Hierarchy hierarchy = (Hierarchy)LogManager.GetRepository();
        hierarchy.Root.Level = Level.Info;
        hierarchy.Root.AddAppender(roller);
        hierarchy.Configured = true;
    }
}
