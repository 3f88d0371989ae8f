using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using Soltetor.SureMed.Forms.Installer.Core;

namespace Soltetor.SureMed.Forms.Installer.Tests;

// Starts the update API stand-in on a free localhost port and points the installer at it with endpoint.txt.
public sealed class UpdateApiFixture : IDisposable
{
    public string Port { get; }
    private readonly HttpListener _listener;

    public UpdateApiFixture()
    {
        // Binding to port 0 lets the OS pick a free port, and the probe is stopped so HttpListener
        // can claim that number.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port.ToString();
        probe.Stop();
        _listener = UpdateApi.Program.Start($"http://localhost:{Port}/");
        File.WriteAllText("endpoint.txt", $"http://localhost:{Port}/suremedforms/getupdate");
    }

    public void Dispose()
    {
        File.Delete("endpoint.txt");
        _listener.Close();
    }
}

public class InstallTests : IClassFixture<UpdateApiFixture>, IDisposable
{
    private readonly string _port;
    private readonly string _installPath = Directory.CreateTempSubdirectory().FullName;

    public InstallTests(UpdateApiFixture updateApi) => _port = updateApi.Port;

    public void Dispose() => Directory.Delete(_installPath, true);

    [Fact]
    public void InstallDownloadsVerifiesExtractsSetsPortPingsAndCleansUp()
    {
        var installService = new InstallService(_installPath, "");
        var installValidator = new InstallValidator();

        // Download must come before CheckInstallerIntegrity, because it returns the zip path and
        // fills installValidator with the validation data that is checked next.
        var zipPath = installService.Download(installValidator);
        installValidator.CheckInstallerIntegrity();
        ZipFile.ExtractToDirectory(zipPath, _installPath, true);
        installService.UpdateSureMedServicePort(_port);
        installService.PostInstallCheck("");
        installService.CleanUp(zipPath, "");

        // The port written by UpdateSureMedServicePort must be read back, and CleanUp must have
        // deleted the zip.
        Assert.Equal(_port, installService.GetSureMedPortNumber());
        Assert.False(File.Exists(zipPath));
    }

    [Fact]
    public void IntegrityCheckRefusesChangedUnsignedOrIncompleteDownloads()
    {
        var installValidator = new InstallValidator();
        var zipPath = new InstallService(_installPath, "").Download(installValidator);
        var thumbprint = installValidator.CertThumbprint;

        // Only the thumbprint differs from the real download, so the signature message is
        // expected.
        installValidator.CertThumbprint = "0000000000000000000000000000000000000000";
        Assert.Equal("Fail to validate installer signature.", Assert.Throws<Exception>(installValidator.CheckInstallerIntegrity).Message);

        // Restoring the thumbprint and appending bytes to the zip isolates the checksum failure.
        installValidator.CertThumbprint = thumbprint;
        File.AppendAllText(zipPath, "changed");
        Assert.Equal("Fail to validate installer checksum.", Assert.Throws<Exception>(installValidator.CheckInstallerIntegrity).Message);

        // The zip is still altered, yet the missing-data message is reported, so that check runs
        // before the checksum comparison.
        installValidator.ContentSignature = null;
        Assert.Equal("Downloaded installer misses critical validation data.", Assert.Throws<Exception>(installValidator.CheckInstallerIntegrity).Message);
    }

    [Fact]
    public void PostInstallCheckFailsWhenThePingDoesNotAnswerSuccess()
    {
        File.WriteAllText("ping.txt", $"http://localhost:{_port}/diagnosis/missing");
        try
        {
            var exception = Assert.Throws<Exception>(() => new InstallService(_installPath, "").PostInstallCheck(_port));
            Assert.Equal("SureMedService post-installation validation failed.", exception.Message);
        }
        finally
        {
            // Deleting ping.txt in finally keeps the redirect out of tests that share the working
            // directory.
            File.Delete("ping.txt");
        }
    }
}
