/*
 * Checks InstallService's Tomcat port detection, its pre-install emptiness check and its
 * appsettings port update against files in a temporary folder. xUnit builds a new class instance
 * per test, so each test gets its own empty folder, which Dispose deletes recursively. WriteFile
 * creates missing parent folders for nested paths such as conf/server.xml.
 */
using Soltetor.SureMed.Forms.Installer.Core;

namespace Soltetor.SureMed.Forms.Installer.Tests;

public class InstallServiceTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    private void WriteFile(string relativePath, string content)
    {
        var path = Path.Combine(_folder, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
    }

    /// <summary>
    /// A missing folder gives an empty string, and a folder without conf/server.xml throws
    /// ArgumentException. A lone "Other" service with a protocol-less connector gives the
    /// manual-setting message. Under Catalina, the HTTP/1.1 connector's 8085 wins over the AJP
    /// connector listed first.
    /// </summary>
    [Fact]
    public void AutoDetectPortNumberReadsTomcatsHttpConnector()
    {
        Assert.Equal("", InstallService.AutoDetectPortNumber(Path.Combine(_folder, "missing")));
        Assert.Throws<ArgumentException>(() => InstallService.AutoDetectPortNumber(_folder));

        WriteFile("conf/server.xml", """<Server><Service name="Other"><Connector port="9090"/></Service></Server>""");
        var exception = Assert.Throws<ApplicationException>(() => InstallService.AutoDetectPortNumber(_folder));
        Assert.Equal("Unable to detect port number. Please set it manually.", exception.Message);

        WriteFile("conf/server.xml", """
            <Server>
              <Service name="Catalina">
                <Connector port="8009" protocol="AJP/1.3"/>
                <Connector port="8085" protocol="HTTP/1.1"/>
              </Service>
            </Server>
            """);
        Assert.Equal("8085", InstallService.AutoDetectPortNumber(_folder));
    }

    [Fact]
    public void PreInstallCheckRefusesAnInstallPathThatIsNotEmpty()
    {
        // A single empty file is enough for the folder to count as not empty.
        WriteFile("existing.txt", "");

        var exception = Assert.Throws<PreInstallException>(new InstallService(_folder, "").PreInstallCheck);

        Assert.Equal($"The installation path ({_folder}) is not empty.", exception.Message);
    }

    [Fact]
    public void UpdateSureMedServicePortKeepsSettingsWithoutPortAndNeedsPortNumber()
    {
        const string settings = """{ "PortNumber": "8080" }""";
        WriteFile("app/appsettings.json", settings);
        var installService = new InstallService(_folder, "");

        // An empty port leaves the file exactly as written, even though it holds a PortNumber;
        // only a non-empty port with no PortNumber key raises the error.
        installService.UpdateSureMedServicePort("");
        Assert.Equal(settings, File.ReadAllText(Path.Combine(_folder, "app", "appsettings.json")));

        WriteFile("app/appsettings.json", """{ "Logging": {} }""");
        var exception = Assert.Throws<Exception>(() => installService.UpdateSureMedServicePort("9000"));
        Assert.Equal("Unable to find PortNumber configuration.", exception.Message);
    }
}
