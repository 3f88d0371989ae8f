// Stand-in for the vendor's update API (GET /suremedforms/getupdate) and for the installed SureMed
// service's GET /diagnosis/ping. It zips package/ at each request and signs the zip with UpdateApi.key,
// the private key of the certificate that the installer embeds (Certificates/UpdateApi.cer).
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace UpdateApi;

public static class Program
{
    private static readonly X509Certificate2 Certificate =
        X509Certificate2.CreateFromPemFile(InBaseDirectory("UpdateApi.cer"), InBaseDirectory("UpdateApi.key"));

    public static void Main(string[] args)
    {
        Start(args[0]);
        Console.WriteLine("Listening on " + args[0]);
        Thread.Sleep(Timeout.Infinite);
    }

    public static HttpListener Start(string prefix)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                Answer(await listener.GetContextAsync());
            }
        });
        return listener;
    }

    private static void Answer(HttpListenerContext context)
    {
        var response = context.Response;
        byte[] body = [];
        switch (context.Request.Url!.AbsolutePath)
        {
            case "/suremedforms/getupdate":
                body = ZipPackage();
                using (var rsa = Certificate.GetRSAPrivateKey()!)
                {
                    response.AddHeader("Content-Disposition", "attachment; filename=SureMed.zip");
                    response.AddHeader("Content-MD5", Convert.ToBase64String(MD5.HashData(body)));
                    response.AddHeader("ContentSignature", Convert.ToBase64String(rsa.SignData(body, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)));
                    response.AddHeader("SignatureCertThumbprint", Certificate.Thumbprint);
                }
                break;
            case "/diagnosis/ping":
                body = """{"DbSuccess":true,"ApiSuccess":true}"""u8.ToArray();
                response.ContentType = "application/json";
                break;
            default:
                response.StatusCode = 404;
                break;
        }
        response.OutputStream.Write(body);
        response.Close();
    }

    private static byte[] ZipPackage()
    {
        using var zip = new MemoryStream();
        ZipFile.CreateFromDirectory(InBaseDirectory("package"), zip);
        return zip.ToArray();
    }

    private static string InBaseDirectory(string name) => Path.Combine(AppContext.BaseDirectory, name);
}
