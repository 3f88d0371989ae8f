/*
 * Defines two exception types that add nothing to the base Exception, so a failure before
 * installation and a failure during it can be caught separately.
 */
namespace Soltetor.SureMed.Forms.Installer.Core;

public class PreInstallException : Exception
{
    public PreInstallException() : base()
    {

    }

    public PreInstallException(string message, Exception? innerException) : base(message, innerException)
    {

    }
}

public class InstallException : Exception
{
    public InstallException() : base()
    {

    }

    public InstallException(string message, Exception? innerException) : base(message, innerException)
    {

    }
}
