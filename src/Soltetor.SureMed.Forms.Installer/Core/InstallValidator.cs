/*
 * Holds the downloaded archive's path and the integrity data taken from the HTTP response, all set
 * by Download. CheckInstallerIntegrity requires all four values. It checks the file's MD5 against
 * the Content-MD5 header first, then checks an RSA SHA-256 PKCS#1 signature with an embedded
 * certificate chosen by thumbprint. Either check throws on failure.
 */
using log4net;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Soltetor.SureMed.Forms.Installer.Core;

internal class InstallValidator
{
    public string? DownloadZipPath { get; set; }
    public byte[]? ContentMD5 { get; set; }
    public string? CertThumbprint { get; set; }
    public string? ContentSignature { get; set; }

    public void CheckInstallerIntegrity()
    {
        if (ContentMD5 is null || string.IsNullOrEmpty(DownloadZipPath) || string.IsNullOrEmpty(CertThumbprint) || string.IsNullOrEmpty(ContentSignature))
            throw new Exception("Downloaded installer misses critical validation data.");

        CheckInstallerChecksumValid();
        CheckInstallerSignatureValid();
    }

    private void CheckInstallerChecksumValid()
    {
        using var md5 = MD5.Create();
        using var stream = File.OpenRead(DownloadZipPath);
        var hash = md5.ComputeHash(stream);
        // Both sides use the same hyphenated hex format, e.g. "0A-1B-...", so equal strings mean
        // equal bytes.
        var sHash = BitConverter.ToString(hash);
        var sContentMD5 = BitConverter.ToString(ContentMD5);
        if (sHash != sContentMD5)
            throw new Exception("Fail to validate installer checksum.");
    }

    private void CheckInstallerSignatureValid()
    {
        var assembly = Assembly.GetExecutingAssembly();
        var resources = assembly
                            .GetManifestResourceNames()
                            .Where(r => r.EndsWith(".cer"))
                            .ToList();

        // Tries every embedded .cer resource. Certificates whose thumbprint differs, ignoring
        // case, are skipped; the first matching one whose key verifies the signature ends the
        // search. If none passes, it throws.
        foreach (var resourceName in resources)
        {
            using var resource = assembly.GetManifestResourceStream(resourceName);
            using var ms = new MemoryStream((int)resource.Length);

            resource.CopyTo(ms);
            var cert = new X509Certificate2(ms.ToArray());

            if (!cert.Thumbprint.Equals(CertThumbprint, StringComparison.OrdinalIgnoreCase))
                continue;

            if (IsCertificateValid(cert))
                return;
        }

        throw new Exception("Fail to validate installer signature.");
    }

    private bool IsCertificateValid(X509Certificate2 x509Cert)
    {
        using var stream = File.OpenRead(DownloadZipPath);
        using var rsa = x509Cert.GetRSAPublicKey();

        // ContentSignature must be Base64; invalid text throws FormatException. The file is
        // re-read from the start for verification.
        return rsa.VerifyData(stream, Convert.FromBase64String(ContentSignature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }
}
