/*
 * Sends synchronous HTTP GET requests for the update download and the local service ping through
 * one lazily created HttpClient. The client's default headers ask caches not to serve stored
 * responses. Each public method reads its URL from a text file in the current working directory
 * when that file exists, and otherwise uses a built-in address.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;

namespace Soltetor.SureMed.Forms.Installer.Core;

public class SureMedServicePingResult
{
    public bool DbSuccess { get; set; }
    public bool ApiSuccess { get; set; }
}

internal static class ExternalApiClient
{
    /// <summary>
    /// Stays null until the HttpClient getter first runs; after that, every request reuses this one
    /// instance and its headers.
    /// </summary>
    private static HttpClient? _httpClient = null;
    private static HttpClient HttpClient
    {
        get
        {
            if (_httpClient != null)
            {
                return _httpClient;
            }

            var client = new HttpClient();
            var defaultHeaders = client.DefaultRequestHeaders;

            // Avoid stale responses
            defaultHeaders.CacheControl = CacheControlHeaderValue.Parse("no-cache");
            defaultHeaders.Pragma.Add(new NameValueHeaderValue("no-cache"));

            _httpClient = client;
            return client;
        }
    }

    public static HttpResponseMessage DownloadSureMed()
    {
        string url = string.Empty;
        if (File.Exists("endpoint.txt"))
        {
            url = File.ReadAllText("endpoint.txt");
        }
        else
        {
            url = "https://api.vendor.example/suremedforms/getupdate";
        }
        return Get(url);
    }

    public static HttpResponseMessage PingSureMed(string portNumber)
    {
        string url = string.Empty;
        if (File.Exists("ping.txt"))
        {
            url = File.ReadAllText("ping.txt");
        }
        else
        {
            url = $"http://localhost:{portNumber}/diagnosis/ping";
        }
        return Get(url);
    }

    private static HttpResponseMessage Get(string url)
    {
        HttpRequestMessage request = new HttpRequestMessage
        {
            Method = HttpMethod.Get,
            RequestUri = new Uri(url)
        };
        // Send blocks the calling thread until the response arrives, and the response is handed
        // back to the caller.
        return HttpClient.Send(request);
    }
}
