/*
 * Wraps a SOAP 1.1 web service for a remote-screen session. Most operations encode this device's
 * ID (AppShell.HD_ID), a peer's ID or both with BrivoZo_Utils, post a request and read the
 * '<method>Result' element of the reply. Commands go through SendCommandAsync with five fixed
 * fields, input events are packed into one '|||'-joined string and sent as a batch event by
 * SendStringToServer, and screens travel as compressed, base64-wrapped bytes through
 * UploadImageAsync and DownloadImageAsync. One HttpClient, built in the constructor, serves every
 * call until Dispose, and a static byte counter shared by all instances forces a garbage
 * collection after large downloads. Most wrappers turn failures into empty strings, false or
 * default objects, while CallSoapAsync rethrows them with added context.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Security.Authentication;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.Maui.Controls;

namespace BrivoZo
{
    public class BrivoZoWebServiceClient : IDisposable
    {
        // Reusable HttpClient to prevent connection pool exhaustion
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Set by the first Dispose call so that later calls do nothing.
        /// </summary>
        private bool _disposed = false;
        
        // Performance tracking
        private static long _totalBytesDownloaded = 0;
        /// <summary>
        /// 50 * 1024 * 1024 = 52,428,800 bytes, the amount CheckMemoryPressure lets accumulate
        /// before it forces a collection.
        /// </summary>
        private const long MEMORY_CLEANUP_THRESHOLD = 50 * 1024 * 1024; // 50MB
        
        /// <summary>
        /// Joins several event entries into one string so a single batch event can carry them, as
        /// in the click, double-click and key-press builders below.
        /// </summary>
        private const string LINES_SEPARATOR_AT_WEB_SERVICE = "|||";

        // Web Service URL (ASMX service)
        private readonly string _serviceUrl = Microsoft.Maui.Storage.Preferences.Get("ServiceUrl", "https://service.example/WebService/TheBrivoZoWebService.asmx");
        /// <summary>
        /// Used both as the XML namespace of request elements and when searching responses for
        /// result elements, so it must match the service's namespace exactly.
        /// </summary>
        private readonly string _namespace = "http://service.example/";
        
        public BrivoZoWebServiceClient()
        {
            // Every request from this instance shares this client and its connection pool.
            _httpClient = CreateHttpClient();
        }

        // Create HttpClient with explicit TLS protocol selection for .NET MAUI Android
        private static HttpClient CreateHttpClient()
        {
            var handler = new HttpClientHandler();
            
            // Enable TLS 1.2 - 1.3
            try
            {
#pragma warning disable CA1416
                handler.SslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13;
#pragma warning restore CA1416
            }
            catch
            {
                // Fall back to system defaults if the protocols cannot be set
            }

            handler.CheckCertificateRevocationList = false;
            
            // disposeHandler: true ties the handler's lifetime to the client, so disposing the
            // client in Dispose also releases the handler.
            return new HttpClient(handler, disposeHandler: true);
        }

        // Cleanup method to prevent resource leaks
        public void Dispose()
        {
            if (!_disposed)
            {
                _disposed = true;
                // Requests made after this point fail on the disposed client.
                _httpClient?.Dispose();
            }
        }

        // Basic SOAP call method (SOAP 1.1)
        private async Task<string> SendCommandAsync(string qsComm, string qsEncID, string qsChkSum, string qsEncRemID, string qsChkSumRem)
        {
            // Each key becomes an element name inside the SendCommand body, so these spellings
            // must match the service's parameter names.
            var parameters = new System.Collections.Generic.Dictionary<string, object>
            {
                {"qsComm", qsComm},
                {"qsEncID", qsEncID},
                {"qsChkSum", qsChkSum},
                {"qsEncRemID", qsEncRemID},
                {"qsChkSumRem", qsChkSumRem}
            };

            // CallSoapAsync wraps and rethrows failures, so a failed call reaches this method's
            // caller as an exception rather than an empty string.
            var xml = await CallSoapAsync("SendCommand", parameters, useSoap12: false).ConfigureAwait(false);
            // Reads the SendCommandResult element; a reply without it yields an empty string.
            return ExtractSoapResult(xml, "SendCommand");
        }

        // Extract SOAP result from XML response
        private string ExtractSoapResult(string xml, string methodName)
        {
            // Empty input returns early instead of letting XDocument.Parse throw.
            if (string.IsNullOrWhiteSpace(xml)) return string.Empty;

            try
            {
                var doc = XDocument.Parse(xml);
                var ns = XNamespace.Get(_namespace);
                
                // Look for the method result in soap body
                var result = doc.Descendants(ns + $"{methodName}Result").FirstOrDefault();
                
                return result?.Value ?? string.Empty;
            }
            catch
            {
                // Malformed XML ends up as an empty result, the same value returned for a missing
                // element.
                return string.Empty;
            }
        }

        // Helper methods for common operations

        internal async Task<string> SayImOnline(bool RemoveAnyScreenDataOnServer)
        {
            // Without a 16-character own ID nothing is sent and the caller receives an empty
            // string.
            if (AppShell.HD_ID.Length != 16)
            {
                return "";
            }

            var qsChkSum = 0;
            // The encoder also hands back a checksum through the out parameter; both travel
            // together as qsEncID and qsChkSum.
            var qsEncID = BrivoZo_Utils.GetEncoded_BrivoZoID(AppShell.HD_ID, out qsChkSum);
            var qsCheckSum = qsChkSum.ToString();

            var qsAppVersion = AppShell.AppVersion;
            // The "And" prefix is sent in the qsEncRemID slot, e.g. a version "2.1" goes out as
            // "And2.1".
            qsAppVersion = "And" + qsAppVersion;

            // The bool becomes "True" or "False" in the qsChkSumRem slot. No try/catch here, so a
            // failed call propagates to the caller.
            return await SendCommandAsync("COMM_IM_ONLINE", qsEncID, qsCheckSum, qsAppVersion, RemoveAnyScreenDataOnServer.ToString()).ConfigureAwait(false);
        }

        internal async Task<string> ReadNextEvents()
        {
            // Same 16-character guard as SayImOnline: an empty string comes back without a call to
            // the server.
            if (AppShell.HD_ID.Length != 16)
            {
                return "";
            }

            var qsChkSum = 0;
            var qsEncID = BrivoZo_Utils.GetEncoded_BrivoZoID(AppShell.HD_ID, out qsChkSum);
            var qsCheckSum = qsChkSum.ToString();

            // The two peer slots are sent empty because this command names only this device.
            return await SendCommandAsync("COMM_NEXT_EVENT", qsEncID, qsCheckSum, "", "").ConfigureAwait(false);
        }

        public async Task<BrivoZoWebServiceClient.Request> AnyRequests()
        {
            // A new Request has an empty RequesterID and Type equal to RequestType.None, its first
            // member, which is what the caller gets when nothing matches.
            BrivoZoWebServiceClient.Request req = new BrivoZoWebServiceClient.Request();

            string result = "";
            try
            {
                var qsChkSum = 0;
                var qsEncID = BrivoZo_Utils.GetEncoded_BrivoZoID(AppShell.HD_ID, out qsChkSum);
                var qsCheckSum = qsChkSum.ToString();
                // Any failure, including a wrapped SOAP error, leaves result empty, and the method
                // then returns the default Request.
                result = await SendCommandAsync("COMM_ANY_REQ", qsEncID, qsCheckSum, "", "").ConfigureAwait(false);
            }
            catch (Exception) { }

            if (result.Length > 0)
            {
                // See if a SCREEN SHARING request was there
                {
                    if (result.Contains("REQUESTER_ID="))
                    {
                        // Everything before the marker is dropped, the marker is removed and all
                        // spaces are stripped, e.g. "x REQUESTER_ID= ABCD EFGH IJKL MNOP" leaves
                        // "ABCDEFGHIJKLMNOP".
                        int i = result.IndexOf("REQUESTER_ID=");
                        if (i >= 0)
                        {
                            result = result.Substring(i);
                        }
                        result = result.Replace("REQUESTER_ID=", "");
                        req.RequesterID = result.Replace(" ", "");
                        // Only a 16-character ID sets the type; any other length keeps the text in
                        // RequesterID but leaves Type at None.
                        if (req.RequesterID.Length == 16)
                        {
                            req.Type = BrivoZoWebServiceClient.RequestType.ScreenSharing;
                        }
                    }
                }

                // Now searching for a FILE TRANSFER request
                {
                    // Runs only when the screen-sharing check left RequesterID empty, so a reply
                    // holding both markers is treated as screen sharing, and a screen-sharing ID
                    // of the wrong length also blocks this branch.
                    if (req.RequesterID.Length <= 0 && result.Contains("FLTRANSFER_REQ_ID="))
                    {
                        int i = result.IndexOf("FLTRANSFER_REQ_ID=");
                        if (i >= 0)
                        {
                            result = result.Substring(i);
                        }
                        result = result.Replace("FLTRANSFER_REQ_ID=", "");
                        req.RequesterID = result.Replace(" ", "");
                        // Same 16-character rule as above; other lengths leave Type at None.
                        if (req.RequesterID.Length == 16)
                        {
                            req.Type = BrivoZoWebServiceClient.RequestType.FileTransfer;
                        }
                    }
                }
            }

            return req;
        }

        internal async Task<string> AcceptTheConnection(string RequesterID)
        {
            string results = "";
            try
            {
                var qsChkSum = 0;
                // The requester's ID fills the primary qsEncID/qsChkSum slots and this device's ID
                // goes in the remote slots, the reverse of the order used when sending a request.
                var qsEncID = BrivoZo_Utils.GetEncoded_BrivoZoID(RequesterID, out qsChkSum);
                var qsCheckSum = qsChkSum.ToString();

                var qsChkSum_Remote_ID = 0;
                var EncRemID = BrivoZo_Utils.GetEncoded_BrivoZoID(AppShell.HD_ID, out qsChkSum_Remote_ID);
                var EncRemIDChkSum = qsChkSum_Remote_ID.ToString();

                // Failures are swallowed, so an empty string means either an empty server reply or
                // an error.
                results = await SendCommandAsync("COMM_ACCEPT_CONN", qsEncID, qsCheckSum, EncRemID, EncRemIDChkSum).ConfigureAwait(false);
            }
            catch (Exception) { }
            return results;
        }

        internal async Task<string> SendTheConnectionRequest(string remote_id, BrivoZoWebServiceClient.RequestType req_type)
        {
            string results = "";
            var qsChkSum_Req = 0;
            // The ID encoding runs before the try, so an exception from it reaches the caller;
            // only failures of the call itself become an empty result.
            var qsEncID_Req = BrivoZo_Utils.GetEncoded_BrivoZoID(AppShell.HD_ID, out qsChkSum_Req);
            var qsCheckSum_Req = qsChkSum_Req.ToString();

            var qsChkSum_Remote_ID = 0;
            var qsRemIDEnc = BrivoZo_Utils.GetEncoded_BrivoZoID(remote_id, out qsChkSum_Remote_ID);
            var qsRemIDChkSum = qsChkSum_Remote_ID.ToString();
            try
            {
                // Any type other than ScreenSharing, including None, sends the file-transfer
                // command.
                results = await SendCommandAsync(
                    req_type == BrivoZoWebServiceClient.RequestType.ScreenSharing ? "COMM_REQ_FOR_CONN" : "COMM_REQ_FOR_FLTR",
                    qsEncID_Req, qsCheckSum_Req, qsRemIDEnc, qsRemIDChkSum).ConfigureAwait(false);
            }
            catch (Exception) { }
            return results;
        }

        internal async Task<bool> IsConnectionAccepted(string RemoteID)
        {
            bool WasAccepted = false;
            try
            {
                var qsChkSum_Req = 0;
                var qsEncID_Req = BrivoZo_Utils.GetEncoded_BrivoZoID(AppShell.HD_ID, out qsChkSum_Req);
                var qsCheckSum_Req = qsChkSum_Req.ToString();

                var qsChkSum_Remote_ID = 0;
                var qsRemIDEnc = BrivoZo_Utils.GetEncoded_BrivoZoID(RemoteID, out qsChkSum_Remote_ID);
                var qsRemIDChkSum = qsChkSum_Remote_ID.ToString();

                string res = await SendCommandAsync("COMM_IS_CONN_ACCEPTED", qsEncID_Req, qsCheckSum_Req, qsRemIDEnc, qsRemIDChkSum).ConfigureAwait(false);
                // Acceptance is detected by substring, so any reply containing this marker counts;
                // errors and other replies give false.
                if (res.Contains("REQUEST_HAS_BEEN_ACCEPTED"))
                {
                    WasAccepted = true;
                }
            }
            catch (Exception) { }
            return WasAccepted;
        }

        internal async Task<BrivoZoWebServiceClient.ScreenData> ReceiveScreen(string RemoteID)
        {
            BrivoZoWebServiceClient.ScreenData sd = new BrivoZoWebServiceClient.ScreenData();
            try
            {
                var qsChkSum_Remote_ID = 0;
                var qsRemIDEnc = BrivoZo_Utils.GetEncoded_BrivoZoID(RemoteID, out qsChkSum_Remote_ID);
                var qsRemIDChkSum = qsChkSum_Remote_ID.ToString();

                // A fresh encoded date/time and its checksum go with every download request.
                var _dt_enc = BrivoZo_Utils.GetEncodedDateTime();
                var _dt_enc_checksum = BrivoZo_Utils.GetDateTimeCheckSum(_dt_enc);

                // A value that changes between calls, so consecutive download requests carry
                // different parameters.
                var _cache_bypass = Environment.TickCount;

                byte[]? compressed_screen_bytes = await DownloadImageAsync(qsRemIDEnc, qsRemIDChkSum, _dt_enc, _dt_enc_checksum, _cache_bypass).ConfigureAwait(false);
                
                // A null result, from a missing result element or invalid base64, leaves sd at its
                // defaults with error_code -1.
                if (compressed_screen_bytes != null)
                {
                    if (compressed_screen_bytes.Length == 1)
                    {
                        // A one-byte payload is a status code rather than an image, and its byte
                        // value (0 to 255) is stored as is.
                        sd.error_code = compressed_screen_bytes[0];
                    }
                    else if (compressed_screen_bytes.Length == 2)
                    {
                        // A two-byte payload only marks the image as still, and screen_bytes stays
                        // null; the content of the two bytes is not read.
                        sd.is_still_image = true;
                    }
                    else
                    {
                        // Anything of three or more bytes is treated as a compressed frame.
                        // SendScreen on the sending side leaves payloads of two bytes or fewer
                        // uncompressed, which matches these size checks.
                        sd.screen_bytes = await BrivoZo_Utils.DecompressAsync(compressed_screen_bytes).ConfigureAwait(false);
                        
                        // Track memory usage
                        UpdateMemoryUsage(compressed_screen_bytes);
                        // Both the compressed and the decompressed sizes count toward the shared
                        // memory threshold.
                        UpdateMemoryUsage(sd.screen_bytes);
                    }
                }
            }
            catch 
            { 
                // Silent fail for production stability
            }
            // Any exception, such as a failed decompression, returns whatever sd held at that
            // point.
            return sd;
        }

        // SOAP call method; builds either a SOAP 1.2 or a SOAP 1.1 envelope
        private async Task<string> CallSoapAsync(string methodName, System.Collections.Generic.Dictionary<string, object> parameters, bool useSoap12 = true)
        {
            // Every caller in this class passes useSoap12: false, so the SOAP 1.1 branches are the
            // ones in use.
            try
            {
                // Use StringBuilder for efficient string concatenation
                var soapEnvelopeBuilder = new StringBuilder();
                
                if (useSoap12)
                {
                    soapEnvelopeBuilder.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
                    soapEnvelopeBuilder.AppendLine(@"<soap12:Envelope xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" 
                      xmlns:xsd=""http://www.w3.org/2001/XMLSchema"" 
                      xmlns:soap12=""http://www.w3.org/2003/05/soap-envelope"">");
                    soapEnvelopeBuilder.AppendLine("<soap12:Body>");
                }
                else
                {
                    // SOAP 1.1
                    soapEnvelopeBuilder.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
                    soapEnvelopeBuilder.AppendLine(@"<soap:Envelope xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" 
                      xmlns:xsd=""http://www.w3.org/2001/XMLSchema"" 
                      xmlns:soap=""http://schemas.xmlsoap.org/soap/envelope/"">");
                    soapEnvelopeBuilder.AppendLine("<soap:Body>");
                }
                
                // The method element takes _namespace as its default namespace, so the parameter
                // elements below inherit it.
                soapEnvelopeBuilder.AppendLine($"<{methodName} xmlns=\"{_namespace}\">");
                foreach (var param in parameters)
                {
                    // A null value is sent as an empty element, and other values use ToString,
                    // e.g. the int CacheByPass becomes its decimal digits.
                    string paramValue = param.Value?.ToString() ?? string.Empty;
                    // SecurityElement.Escape replaces <, >, &, quote and apostrophe with entities
                    // so values cannot break the XML; the keys are inserted unescaped.
                    soapEnvelopeBuilder.AppendLine($"<{param.Key}>{System.Security.SecurityElement.Escape(paramValue)}</{param.Key}>");
                }
                soapEnvelopeBuilder.AppendLine($"</{methodName}>");
                
                if (useSoap12)
                {
                    soapEnvelopeBuilder.AppendLine("</soap12:Body>");
                    soapEnvelopeBuilder.AppendLine("</soap12:Envelope>");
                }
                else
                {
                    soapEnvelopeBuilder.AppendLine("</soap:Body>");
                    soapEnvelopeBuilder.AppendLine("</soap:Envelope>");
                }

                // The content type must match the envelope version: application/soap+xml for 1.2,
                // text/xml for 1.1.
                var content = new StringContent(soapEnvelopeBuilder.ToString(), Encoding.UTF8, useSoap12 ? "application/soap+xml" : "text/xml");
                
                // SOAP 1.2 doesn't use SOAPAction header
                // Set SOAPAction header only for SOAP 1.1
                if (!useSoap12)
                {
                    // The SOAPAction value is the namespace followed by the method name, e.g. the
                    // namespace plus "SendCommand".
                    content.Headers.Add("SOAPAction", _namespace + methodName);
                }

                var response = await _httpClient.PostAsync(_serviceUrl, content).ConfigureAwait(false);
                // A non-success HTTP status throws here and is then wrapped by the catch below.
                response.EnsureSuccessStatusCode();

                return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                var detailBuilder = new StringBuilder();
                detailBuilder.AppendLine("SOAP Call Failed:");
                detailBuilder.AppendLine($"URL: {_serviceUrl}");
                detailBuilder.AppendLine($"Method: {methodName}");
                detailBuilder.AppendLine($"Error: {ex.Message}");
                if (ex.InnerException != null)
                {
                    detailBuilder.AppendLine($"Inner: {ex.InnerException.Message}");
                }
                // The wrapper keeps the original exception as its InnerException, so callers that
                // log ex.Message see the URL, method and both messages.
                throw new Exception(detailBuilder.ToString(), ex);
            }
        }

        // Download image with proper memory management
        private async Task<byte[]?> DownloadImageAsync(string qsEncID, string qsChkSum, string DateTimeEncoded, int DateTimeChkSum, int CacheByPass)
        {
            // These keys must match the service's DownloadImage parameter names; the two ints are
            // sent as their ToString text.
            var parameters = new System.Collections.Generic.Dictionary<string, object>
            {
                {"qsEncID", qsEncID},
                {"qsChkSum", qsChkSum},
                {"DateTimeEncoded", DateTimeEncoded},
                {"DateTimeChkSum", DateTimeChkSum},
                {"CacheByPass", CacheByPass}
            };

            // DownloadImage returns a base64 string wrapped in the SOAP response
            var xml = await CallSoapAsync("DownloadImage", parameters, useSoap12: false).ConfigureAwait(false);
            // Returns null instead of throwing when the reply has no usable result.
            return ExtractSoapBinaryResult(xml, "DownloadImage");
        }

        // Extract binary data from SOAP XML response
        private byte[]? ExtractSoapBinaryResult(string xml, string methodName)
        {
            try
            {
                var doc = XDocument.Parse(xml);
                var ns = XNamespace.Get(_namespace);
                
                var result = doc.Descendants(ns + $"{methodName}Result").FirstOrDefault();
                // An empty result element returns null, so an empty reply and a missing one look
                // the same to ReceiveScreen.
                if (result != null && !string.IsNullOrEmpty(result.Value))
                {
                    // DownloadImage returns string (base64 encoded), not raw bytes
                    return Convert.FromBase64String(result.Value);
                }
                return null;
            }
            catch (Exception)
            {
                // Invalid base64 throws FormatException, which ends up here as null.
                return null;
            }
        }

        // Memory pressure monitoring method
        private void CheckMemoryPressure(long newBytes)
        {
            // The counter is static, so downloads from all client instances add to one total.
            _totalBytesDownloaded += newBytes;
            
            // Force garbage collection if we've downloaded significant data
            if (_totalBytesDownloaded > MEMORY_CLEANUP_THRESHOLD)
            {
                // Worked example: frames of 200,000 compressed plus 2,000,000 decompressed bytes
                // add 2,200,000 per frame; after 23 frames the total is 50,600,000, and the 24th
                // brings it to 52,800,000, which passes 52,428,800 and triggers this collection.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                // Counting starts again from zero, so the next collection needs another full
                // threshold of downloads.
                _totalBytesDownloaded = 0; // Reset counter after cleanup
            }
        }

        // Memory usage tracking
        private void UpdateMemoryUsage(byte[]? data)
        {
            if (data != null)
            {
                // A null array adds nothing to the counter.
                CheckMemoryPressure(data.Length);
            }
        }

        // Sends an event with its parameters through the SOAP helper
        public async Task<string> SendEvent_WithParamsAsync(int qsEventID, string qsRemID, int qsChkSum, string qsEventParams)
        {
            // Ints are turned into text by CallSoapAsync, and qsEventParams carries either a
            // single value or a '|||'-joined batch.
            var parameters = new System.Collections.Generic.Dictionary<string, object>
            {
                {"qsEventID", qsEventID},
                {"qsRemID", qsRemID},
                {"qsChkSum", qsChkSum},
                {"qsEventParams", qsEventParams}
            };

            // Unlike most wrappers, this public method has no try/catch, so SOAP failures reach
            // the caller as exceptions.
            var xml = await CallSoapAsync("SendEvent_WithParams", parameters, useSoap12: false).ConfigureAwait(false);
            return ExtractSoapResult(xml, "SendEvent_WithParams");
        }

        public async Task<string> TellTheServerSharingWasClosedOrCancelled(string RemoteID)
        {
            string answer = "";
            try
            {
                var the_event = BrivoZo_Utils.LorbeniaEvents.MirrorWindowClosed;
                var parameters = AppShell.HD_ID;
                // The checksum is built from the remote ID, the event number and the parameter
                // string, so all three must match what is then sent.
                var checksum = BrivoZo_Utils.GetGeneralEventCheckSum(RemoteID, (int)the_event, parameters);
                // This device's own ID is the event's parameter string.
                answer = await SendEvent_WithParamsAsync((int)the_event, RemoteID, checksum, parameters);
            }
            catch (Exception ex)
            {
                // Failures come back as text rather than an exception, so callers must inspect the
                // string.
                answer = "Disconnecting Error: " + ex.Message;
            }
            return answer;
        }

        internal async Task<bool> SendMouseEvent(string RemoteID, BrivoZo_Utils.LorbeniaEvents the_event, double xPercent, double yPercent)
        {
            bool ok = true;
            try
            {
                // Fractions become percentages rounded to three decimals, e.g. 0.123456 gives
                // 12.346.
                double new_x = Math.Round(xPercent * 100.0, 3);
                double new_y = Math.Round(yPercent * 100.0, 3);
                // Always 0 in this method.
                int windowed = 0;
                string parameters = "";

                switch (the_event)
                {
                    case BrivoZo_Utils.LorbeniaEvents.MouseClick_Left:
                        {
                            string P1 = BrivoZo_Utils.GetEventSaving_Mouse_PageParams(RemoteID, 1003, new_x, new_y, windowed);
                            string P2 = BrivoZo_Utils.GetEventSaving_Mouse_PageParams(RemoteID, 1005, new_x, new_y, windowed);
                            // A click is sent as two entries, codes 1003 then 1005, joined into
                            // one batch so both go in a single request.
                            parameters = P1 + LINES_SEPARATOR_AT_WEB_SERVICE + P2;
                            break;
                        }
                    case BrivoZo_Utils.LorbeniaEvents.MouseClick_Right:
                        {
                            string P1 = BrivoZo_Utils.GetEventSaving_Mouse_PageParams(RemoteID, 1004, new_x, new_y, windowed);
                            string P2 = BrivoZo_Utils.GetEventSaving_Mouse_PageParams(RemoteID, 1006, new_x, new_y, windowed);
                            // Same two-entry shape as the left click, with codes 1004 then 1006.
                            parameters = P1 + LINES_SEPARATOR_AT_WEB_SERVICE + P2;
                            break;
                        }
                    case BrivoZo_Utils.LorbeniaEvents.MouseDoubleClick:
                        {
                            string P1 = BrivoZo_Utils.GetEventSaving_Mouse_PageParams(RemoteID, 1003, new_x, new_y, windowed);
                            string P2 = BrivoZo_Utils.GetEventSaving_Mouse_PageParams(RemoteID, 1005, new_x, new_y, windowed);
                            // A double click repeats the left-click pair, giving four entries and
                            // three separators in one batch.
                            parameters = P1 + LINES_SEPARATOR_AT_WEB_SERVICE + P2 + LINES_SEPARATOR_AT_WEB_SERVICE + P1 + LINES_SEPARATOR_AT_WEB_SERVICE + P2;
                            break;
                        }
                    default:
                        // Any other event sends one entry whose code is the event's own integer
                        // value.
                        parameters = BrivoZo_Utils.GetEventSaving_Mouse_PageParams(RemoteID, (int)the_event, new_x, new_y, windowed);
                        break;
                }

                // SendStringToServer turns its own exceptions into text containing "ERROR", so
                // this check catches those as well as any error reply from the server.
                if ((await SendStringToServer(RemoteID, parameters)).Contains("ERROR"))
                {
                    ok = false;
                }
            }

            catch (Exception)
            {
                ok = false;
            }
            return ok;
        }

        public async Task<string> SendStringToServer(string RemoteID, string longString)
        {
            string results = "";
            try
            {
                var the_event = BrivoZo_Utils.LorbeniaEvents.BatchEventsSending;
                var parameters = longString;
                var checksum = BrivoZo_Utils.GetGeneralEventCheckSum(RemoteID, (int)the_event, parameters);

                results = await SendEvent_WithParamsAsync((int)the_event, RemoteID, checksum, parameters);
            }
            catch (Exception ex)
            {
                // results is still empty at this point, so the returned text is just the prefix
                // and message; the "ERROR" in it is what the callers test for.
                results = results + "SENDING EVENTS ERROR: " + ex.Message;
            }
            return results;
        }

        internal async Task<bool> SendKeyUpOrDown(string RemoteID, int UnicodeCodeChar, bool isDown)
        {
            bool ok = true;

            try
            {
                // isDown true maps to code 1010 and false to 1011.
                string parameters = BrivoZo_Utils.GetURL_KeyboardEventSaving(RemoteID, isDown ? 1010 : 1011, UnicodeCodeChar);
                if ((await SendStringToServer(RemoteID, parameters)).Contains("ERROR"))
                {
                    ok = false;
                }
            }
            catch (Exception)
            {
                ok = false;
            }
            return ok;
        }

        internal async Task<bool> SendKeyPress(string RemoteID, int UnicodeCodeChar)
        {
            bool ok = true;

            try
            {
                string P1 = BrivoZo_Utils.GetURL_KeyboardEventSaving(RemoteID, 1010, UnicodeCodeChar);
                string P2 = BrivoZo_Utils.GetURL_KeyboardEventSaving(RemoteID, 1011, UnicodeCodeChar);
                // A key press is the isDown code (1010) followed by the key-up code (1011) in one
                // batch, the same pair SendKeyUpOrDown would send in two calls.
                string parameters = P1 + LINES_SEPARATOR_AT_WEB_SERVICE + P2;

                if ((await SendStringToServer(RemoteID, parameters)).Contains("ERROR"))
                {
                    ok = false;
                }
            }
            catch (Exception)
            {
                ok = false;
            }
            return ok;
        }

        internal async Task<bool> SetScreenQuality(string RemoteID, int percent)
        {
            try
            {
                BrivoZo_Utils.LorbeniaEvents the_event = BrivoZo_Utils.LorbeniaEvents.SetScreenShotQuality;
                // The percent goes out as plain decimal text, e.g. 75 becomes "75", and is part of
                // the checksum input.
                string parameters = percent.ToString();
                var checksum = BrivoZo_Utils.GetGeneralEventCheckSum(RemoteID, (int)the_event, parameters);

                string results = await SendEvent_WithParamsAsync((int)the_event, RemoteID, checksum, parameters);

                // The server's reply is only logged.
                AppShell.AddToSystemLogs("Set QUALITY (" + percent.ToString() + ") = " + results);
            }
            catch (Exception ex)
            {
                AppShell.AddToSystemLogs("Set QUALITY Error : " + ex.Message);
            }
            return false;
        }

        internal async Task<bool> SendSwitchMonitorCommand(string RemoteID)
        {
            bool ok = true;
            var qsChkSum_Req = 0;
            // As in SendTheConnectionRequest, the encoding steps run outside the try, so
            // exceptions from them reach the caller.
            var qsEncID_Req = BrivoZo_Utils.GetEncoded_BrivoZoID(AppShell.HD_ID, out qsChkSum_Req);
            var qsCheckSum_Req = qsChkSum_Req.ToString();

            var qsChkSum_Remote_ID = 0;
            var qsRemIDEnc = BrivoZo_Utils.GetEncoded_BrivoZoID(RemoteID, out qsChkSum_Remote_ID);
            var qsRemIDChkSum = qsChkSum_Remote_ID.ToString();
            try
            {
                AppShell.AddToSystemLogs("Sending Switch Monitor command.");
                string results = await SendCommandAsync("COMM_SWITCH_MONITOR", qsEncID_Req, qsCheckSum_Req, qsRemIDEnc, qsRemIDChkSum);
                AppShell.AddToSystemLogs("Switch Monitor results:" + results);
                // Any reply containing "ERROR" gives false; an empty reply still counts as
                // success.
                if (results.Contains("ERROR"))
                {
                    ok = false;
                }
            }
            catch (Exception)
            {
                ok = false;
            }
            return ok;
        }

        // Compresses and uploads a screen image
        internal async Task<bool> SendScreen(string HD_ID, byte[]? bytes)
        {
            bool ok = true;
            try
            {
                if (bytes != null)
                {
                    byte[] compressed_bytes;
                    // Payloads of two bytes or fewer are sent as they are, which keeps the one-
                    // and two-byte signals that ReceiveScreen checks for.
                    if (bytes.Length <= 2)
                    {
                        compressed_bytes = bytes;
                    }
                    else
                    {
                        compressed_bytes = await BrivoZo_Utils.CompressAsync(bytes);
                    }
                    
                    var qsChkSum_Req = 0;
                    // The ID is a parameter here instead of AppShell.HD_ID, so the caller chooses
                    // which ID the upload is filed under.
                    var qsEncID_Req = BrivoZo_Utils.GetEncoded_BrivoZoID(HD_ID, out qsChkSum_Req);
                    var qsCheckSum_Req = qsChkSum_Req.ToString();

                    string results = await UploadImageAsync(qsEncID_Req, qsCheckSum_Req, compressed_bytes);
                    // Success means the reply contains "OK"; an empty reply, which
                    // ExtractSoapResult gives when parsing fails, counts as an error.
                    if (!results.Contains("OK"))
                    {
                        ok = false;
                        AppShell.AddToSystemLogs("Screen Sending Error: " + results);
                    }
                }
            }
            catch (Exception ex)
            {
                ok = false;
                AppShell.AddToSystemLogs("Screen Sending Error: " + ex.Message);
            }
            return ok;
        }

        internal async Task<string> UploadImageAsync(string qsEncID, string qsChkSum, byte[]? bytes)
        {
            string answer = "";
            if (bytes != null)
            {
                // Base64 output uses only letters, digits, '+', '/' and '=', so it goes into the
                // XML below without escaping.
                var base64String = Convert.ToBase64String(bytes);
                
                var soapEnvelopeBuilder = new StringBuilder();
                soapEnvelopeBuilder.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
                soapEnvelopeBuilder.AppendLine(@"<soap:Envelope xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" 
                      xmlns:xsd=""http://www.w3.org/2001/XMLSchema"" 
                      xmlns:soap=""http://schemas.xmlsoap.org/soap/envelope/"">");
                soapEnvelopeBuilder.AppendLine("<soap:Body>");
                // This envelope is built by hand instead of through CallSoapAsync, so its
                // namespace and SOAPAction are literals that must match _namespace.
                soapEnvelopeBuilder.AppendLine("<UploadImage xmlns=\"http://service.example/\">");
                soapEnvelopeBuilder.AppendLine($"<qsEncID>{System.Security.SecurityElement.Escape(qsEncID)}</qsEncID>");
                soapEnvelopeBuilder.AppendLine($"<qsChkSum>{System.Security.SecurityElement.Escape(qsChkSum)}</qsChkSum>");
                soapEnvelopeBuilder.AppendLine($"<bytes>{base64String}</bytes>");
                soapEnvelopeBuilder.AppendLine("</UploadImage>");
                soapEnvelopeBuilder.AppendLine("</soap:Body>");
                soapEnvelopeBuilder.AppendLine("</soap:Envelope>");

                var content = new StringContent(soapEnvelopeBuilder.ToString(), Encoding.UTF8, "text/xml");
                content.Headers.Add("SOAPAction", "http://service.example/UploadImage");

                // No try/catch in this method: network and HTTP status errors propagate to the
                // caller, and SendScreen logs them. The using disposes the response once its body
                // has been read.
                using var response = await _httpClient.PostAsync(_serviceUrl, content).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();

                var xml = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // A reply without an UploadImageResult element gives an empty string.
                answer = ExtractSoapResult(xml, "UploadImage");
            }
            else
            {
                // The returned message has no "OK" in it, but SendScreen never reaches this path
                // because it only calls with non-null bytes.
                answer = "A null byte[] is not sent.";
            }
            return answer;
        }

        public class Request
        {
            /// <summary>
            /// Left at its default, RequestType.None, unless AnyRequests finds a 16-character ID.
            /// </summary>
            public BrivoZoWebServiceClient.RequestType Type;
            public string RequesterID = "";
        }

        public class ScreenData
        {
            public byte[]? screen_bytes;
            public bool is_still_image = false;
            /// <summary>
            /// Returns null for missing or empty bytes, so callers must handle a null source.
            /// </summary>
            public ImageSource? GetImageSource()
            {
                // Only access screen_bytes if it has valid data
                if (screen_bytes == null || screen_bytes.Length == 0)
                    return null;

                try
                {
                    // FromStream takes a factory, so each load opens a fresh MemoryStream, and the
                    // lambda reads screen_bytes at that moment rather than when the source is
                    // created.
                    var stream = () => new System.IO.MemoryStream(screen_bytes);
                    return ImageSource.FromStream(stream);
                }
                catch (Exception)
                {
                    error_code = 5;
                    return null;
                }
            }

            /// <summary>
            /// -1 unless ReceiveScreen stored a one-byte status, or GetImageSource set 5 after an
            /// exception.
            /// </summary>
            public int error_code = -1;
        }

        /// <summary>
        /// None comes first, so it is the default value of an unset RequestType field.
        /// </summary>
        public enum RequestType { None, ScreenSharing, FileTransfer }
    }
}
