using System.Net;
using System.Security;

namespace BrivoZo.Tests;

/// <summary>
/// The app's own classes run in this process, on the phone stand-in's Essentials. Tests that
/// use them share static state (AppShell.HD_ID, the settings file), so they run one at a time.
/// </summary>
[CollectionDefinition("in-process", DisableParallelization = true)]
public class InProcessCollection { }

static class InProcess
{
    static readonly Lazy<string> DataDirectory = new(() =>
    {
        string data = Directory.CreateTempSubdirectory("brivozo-tests").FullName;
        BrivoZo.Phone.Essentials.Install("Tests", data);
        return data;
    });

    public static string Data => DataDirectory.Value;

    /// <summary>
    /// A valid BrivoZo ID that no phone has.
    /// </summary>
    public static string OtherId(string first15 = "123456789012345") => first15 + BrivoZo_Utils.GetParityDigit(first15);

    /// <summary>
    /// The app's web service client, acting as the device with the given ID.
    /// </summary>
    public static BrivoZoWebServiceClient ClientAs(string id, string serviceUrl)
    {
        _ = Data;
        Microsoft.Maui.Storage.Preferences.Set("ServiceUrl", serviceUrl);
        AppShell.HD_ID = id;
        return new BrivoZoWebServiceClient();
    }
}

/// <summary>
/// A SOAP endpoint that answers every call with the same result text.
/// </summary>
sealed class FixedAnswerService : IDisposable
{
    readonly HttpListener _listener = new();

    public FixedAnswerService(string method, string result)
    {
        Url = $"http://127.0.0.1:{ServiceHost.FreePort()}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Answer(method, result);
    }

    public string Url { get; }

    async Task Answer(string method, string result)
    {
        while (_listener.IsListening)
        {
            var context = await _listener.GetContextAsync();
            var body = System.Text.Encoding.UTF8.GetBytes(
                "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>"
                + $"<{method}Response xmlns=\"http://service.example/\"><{method}Result>{SecurityElement.Escape(result)}</{method}Result></{method}Response></soap:Body></soap:Envelope>");
            context.Response.ContentType = "text/xml";
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
