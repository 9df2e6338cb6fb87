// Stand-in for BrivoZo's web service (an ASMX SOAP 1.1 service at
// /WebService/TheBrivoZoWebService.asmx): connection requests, acceptances, event queues and
// screen frames, kept in memory. Every encoded ID is decoded and its checksum checked.
// Its registration table starts empty; only Register, a test's own in-process call, fills it.
using System.Globalization;
using System.Security;
using System.Xml.Linq;
using static BrivoZo.BrivoZo_Utils;

namespace BrivoZo.Server;

public sealed class ServiceStandIn : IAsyncDisposable
{
    public const string PATH = "/WebService/TheBrivoZoWebService.asmx";
    const string NAMESPACE = "http://service.example/";
    const string ENCODING_KEY = "7310592846";
    const byte NO_FRAME_ERROR_CODE = 1;

    readonly WebApplication _app;
    readonly string _memo;
    readonly string _minimalVersion;
    readonly object _lock = new();
    readonly Dictionary<string, DateTime> _registered = new();
    readonly List<(string Remote, string Requester, bool FileTransfer)> _pending = new();
    readonly HashSet<(string Viewer, string Sharer)> _accepted = new();
    readonly Dictionary<string, List<string>> _events = new();
    readonly Dictionary<string, byte[]> _frames = new();
    readonly Dictionary<string, int> _quality = new();

    ServiceStandIn(WebApplication app)
    {
        _app = app;
        _memo = app.Configuration["Memo"] ?? "";
        _minimalVersion = app.Configuration["MinimalVersion"] ?? "";
        app.MapGet(PATH, () => "BrivoZo web service stand-in");
        app.MapPost(PATH, Handle);
    }

    /// <summary>
    /// Starts the service; args as on the command line, e.g. --urls http://127.0.0.1:5080.
    /// </summary>
    public static async Task<ServiceStandIn> StartAsync(params string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory
        });
        var service = new ServiceStandIn(builder.Build());
        await service._app.StartAsync();
        return service;
    }

    public ICollection<string> Urls => _app.Urls;

    /// <summary>
    /// Registers an ID until the given day; only a test calls this, in its own process.
    /// </summary>
    public void Register(string id, DateTime expiry)
    {
        lock (_lock) _registered[id] = expiry.Date;
    }

    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    async Task<IResult> Handle(HttpRequest request)
    {
        var body = (await XDocument.LoadAsync(request.Body, LoadOptions.None, default)).Descendants().First(e => e.Name.LocalName == "Body").Elements().First();
        string method = body.Name.LocalName;
        Func<string, string> p = name => body.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value ?? "";
        string result;
        try
        {
            lock (_lock)
            {
                result = method switch
                {
                    "SendCommand" => SendCommand(p("qsComm"), p("qsEncID"), p("qsChkSum"), p("qsEncRemID"), p("qsChkSumRem")),
                    "SendEvent_WithParams" => SendEvent(int.Parse(p("qsEventID"), CultureInfo.InvariantCulture), p("qsRemID"), p("qsChkSum"), p("qsEventParams")),
                    "UploadImage" => Upload(Decode(p("qsEncID"), p("qsChkSum")), p("bytes")),
                    "DownloadImage" => Convert.ToBase64String(_frames.GetValueOrDefault(Decode(p("qsEncID"), p("qsChkSum"))) ?? new[] { NO_FRAME_ERROR_CODE }),
                    _ => "ERROR: unknown method " + method
                };
            }
        }
        catch (FormatException ex)
        {
            result = "ERROR: " + ex.Message;
        }
        string xml = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>"
            + $"<{method}Response xmlns=\"{NAMESPACE}\"><{method}Result>{SecurityElement.Escape(result)}</{method}Result></{method}Response>"
            + "</soap:Body></soap:Envelope>";
        return Results.Content(xml, "text/xml; charset=utf-8");
    }

    string SendCommand(string command, string encId, string checksum, string encRemoteId, string checksumRemote)
    {
        string id = Decode(encId, checksum);
        switch (command)
        {
            case "COMM_IM_ONLINE":
                // The remote slot carries "And" + the app version; the second checksum slot says
                // whether to drop the frame left from an earlier run.
                if (checksumRemote == "True")
                    _frames.Remove(id);
                if (!_registered.TryGetValue(id, out var expiry))
                    return "BRIVOZO_ID_NOT_REGISTERED";
                string day = expiry.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                return expiry >= DateTime.Today
                    ? $"BRIVOZO_ID_REGISTERED : {day} | {_memo} | {_minimalVersion}"
                    : "BRIVOZO_ID_EXPIRED : " + day;
            case "COMM_REQ_FOR_CONN":
            case "COMM_REQ_FOR_FLTR":
                _pending.Add((Decode(encRemoteId, checksumRemote), id, command == "COMM_REQ_FOR_FLTR"));
                return "OK";
            case "COMM_ANY_REQ":
                int index = _pending.FindIndex(r => r.Remote == id);
                if (index < 0)
                    return "";
                var request = _pending[index];
                _pending.RemoveAt(index);
                return (request.FileTransfer ? "FLTRANSFER_REQ_ID=" : "REQUESTER_ID=") + request.Requester;
            case "COMM_ACCEPT_CONN":
                _accepted.Add((id, Decode(encRemoteId, checksumRemote)));
                return "OK";
            case "COMM_IS_CONN_ACCEPTED":
                return _accepted.Contains((id, Decode(encRemoteId, checksumRemote))) ? "REQUEST_HAS_BEEN_ACCEPTED" : "WAITING";
            case "COMM_NEXT_EVENT":
                var queued = _events.GetValueOrDefault(id) ?? new List<string>();
                _events.Remove(id);
                return string.Join("|||", queued);
            case "COMM_SWITCH_MONITOR":
                return "OK";
            default:
                return "ERROR: unknown command " + command;
        }
    }

    string SendEvent(int eventId, string remoteId, string checksum, string parameters)
    {
        if (checksum != GetGeneralEventCheckSum(remoteId, eventId, parameters).ToString(CultureInfo.InvariantCulture))
            return "ERROR: bad event checksum";
        switch ((LorbeniaEvents)eventId)
        {
            case LorbeniaEvents.BatchEventsSending:
                if (!_events.TryGetValue(remoteId, out var queue))
                    _events[remoteId] = queue = new List<string>();
                queue.AddRange(parameters.Split("|||", StringSplitOptions.RemoveEmptyEntries));
                break;
            case LorbeniaEvents.MirrorWindowClosed:
                _accepted.Remove((parameters, remoteId));
                break;
            case LorbeniaEvents.SetScreenShotQuality:
                _quality[remoteId] = int.Parse(parameters, CultureInfo.InvariantCulture);
                break;
        }
        return "OK";
    }

    string Upload(string id, string base64)
    {
        _frames[id] = Convert.FromBase64String(base64);
        return "OK";
    }

    /// <summary>
    /// The inverse of the app's ID encoding; the checksum is checked against the linked
    /// BrivoZo_Utils.
    /// </summary>
    static string Decode(string encoded, string checksum)
    {
        if (encoded.Length % 2 != 0)
            throw new FormatException("bad encoded ID");
        var chars = new char[encoded.Length / 2];
        for (int i = 0; i < chars.Length; i++)
            chars[i] = (char)((byte.Parse(encoded.AsSpan(2 * i, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture) - (ENCODING_KEY[i % ENCODING_KEY.Length] - '0')) & 0xFF);
        string id = new(chars);
        GetEncoded_BrivoZoID(id, out int expected);
        if (checksum != expected.ToString(CultureInfo.InvariantCulture))
            throw new FormatException("bad ID checksum");
        return id;
    }
}
