/*
 * Records timing, network and error details for a download whose URL host equals the mirror host,
 * and reports them as a JSON event at three points: begin, failure before fallback, and
 * completion. Begin resets the per-download fields, resolves DNS, sends a HEAD probe and starts a
 * one-time background geo lookup. RecordProgress and RecordFailure only update fields. The send
 * methods build the JSON, append it to a local log file and post it. Country and ISP are static
 * and shared by all instances, and GeoLock guards the request flag and their writes. Each public
 * method except BuildJson does nothing when the current host is not the mirror host.
 */
using AutoXSetup.Common;
using AutoXSetup.Models;
using AutoXSetup.Until;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace AutoXSetup.Help
{
    /// <summary>
    /// 自建 CDN 下载诊断。只在下载 URL 命中自建下载域名时工作。
    /// </summary>
    public class CalrefenDownloadDiagnostics
    {
        /// <summary>
        /// Compared case-insensitively with the host parsed from the download URL; any other host
        /// turns the tracking calls into no-ops.
        /// </summary>
        private const string CalrefenHost = "download.cdn-mirror.example";
        /// <summary>
        /// Limit on each value's text length in BuildJson; a longer value keeps only its first 500
        /// characters.
        /// </summary>
        private const int ValueMaxLength = 500;
        /// <summary>
        /// LoadGeoInfo tries these in order until one returns a country or an ISP. Their JSON field
        /// names differ, so GetFirstValue checks several candidate keys.
        /// </summary>
        private static readonly string[] GeoIpUrls = new string[]
        {
            "https://ipapi.co/json/",
            "https://ipinfo.io/json",
            "http://ip-api.com/json/?fields=status,countryCode,country,isp,org,as,query"
        };
        /// <summary>
        /// Guards geoRequested and the paired writes of country and isp; the reads in
        /// LoadGeoInfoIfEmpty and BuildJson do not take it.
        /// </summary>
        private static readonly object GeoLock = new object();
        /// <summary>
        /// Static, so once set it stays set for the process, and later Begin calls on any instance
        /// start no further background lookup.
        /// </summary>
        private static bool geoRequested = false;
        private static string country = "";
        private static string isp = "";

        /// <summary>
        /// DateTime.MinValue marks a time not yet recorded; GetDurationMs and GetFirstByteMs test
        /// for it.
        /// </summary>
        private DateTime startTime = DateTime.MinValue;
        private DateTime firstByteTime = DateTime.MinValue;
        private DateTime endTime = DateTime.MinValue;
        private string downloadUrl = "";
        private string downloadHost = "";
        private string dnsResult = "";
        private string cdnServer = "";
        /// <summary>
        /// -1 means the total size is unknown; GetDownloadPercent reports an empty string for any
        /// value at or below zero.
        /// </summary>
        private long contentLength = -1;
        private long bytesReceived = 0;
        private string httpStatusCode = "";
        private string webExceptionStatus = "";
        private string errorType = "";
        private string rawError = "";
        private string cancelSource = "";
        private string fallbackReason = "";

        /// <summary>
        /// Computed from downloadHost on each read, so it follows the latest URL passed to Begin.
        /// </summary>
        public bool IsCalrefenDownload
        {
            get
            {
                return string.Equals(downloadHost, CalrefenHost, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Host and URL are set before the check so IsCalrefenDownload reflects the latest URL even
        /// when it switches away from the mirror.
        /// </summary>
        public void Begin(string url)
        {
            downloadUrl = url ?? "";
            downloadHost = GetHost(downloadUrl);
            if (!IsCalrefenDownload)
                return;

            // Starts the background lookup at most once per process. LoadGeoInfoIfEmpty further
            // down can still query synchronously on this thread while the fields are empty, so
            // both can be running at once.
            EnsureGeoInfoAsync();
            // The fields are reset so that a reused instance does not carry the previous
            // download's timings, errors or server into this one.
            startTime = DateTime.Now;
            firstByteTime = DateTime.MinValue;
            endTime = DateTime.MinValue;
            bytesReceived = 0;
            contentLength = -1;
            httpStatusCode = "";
            webExceptionStatus = "";
            errorType = "";
            rawError = "";
            cancelSource = "";
            fallbackReason = "";
            cdnServer = "";
            // This DNS lookup blocks. On failure the stored text is "dns_error:" followed by the
            // exception message instead of a comma-separated address list.
            dnsResult = ResolveDns(downloadHost);
            LoadGeoInfoIfEmpty();
            // Runs before the begin event so the event can include the status code, Server header
            // and content length. It has 3-second timeouts.
            ProbeHttpHeaders();
            Send("begin");
        }

        public void RecordProgress(long received, long total)
        {
            if (!IsCalrefenDownload)
                return;

            bytesReceived = received;
            // The total is stored as reported, so a later call with total 0 or -1 turns the
            // percent back into an empty string.
            contentLength = total;
            // The first-byte time is set only on the first call with received > 0; later calls
            // leave it unchanged.
            if (received > 0 && firstByteTime == DateTime.MinValue)
                firstByteTime = DateTime.Now;
        }

        /// <summary>
        /// Stores the failure without sending it; SendCalrefenFailBeforeFallback sends the stored
        /// state.
        /// </summary>
        public void RecordFailure(string reason, Exception error, string source)
        {
            if (!IsCalrefenDownload)
                return;

            endTime = DateTime.Now;
            fallbackReason = reason ?? "";
            cancelSource = source ?? "";
            webExceptionStatus = GetWebExceptionStatus(error);
            // Fills httpStatusCode and cdnServer from the failing response when there is one,
            // replacing what the HEAD probe stored.
            RecordErrorResponse(error);
            errorType = ClassifyError(reason, error);
            // Rolls the reason and the exception details, including the inner exception and the
            // HTTP response, into one text.
            rawError = BuildRawError(reason, error);
        }

        public void SendCalrefenFailBeforeFallback(string reason)
        {
            if (!IsCalrefenDownload)
                return;

            // Keeps the failure time set by RecordFailure if there is one; otherwise the send time
            // becomes the end time.
            if (endTime == DateTime.MinValue)
                endTime = DateTime.Now;
            // A null reason keeps the one stored by RecordFailure.
            fallbackReason = reason ?? fallbackReason;
            // With no recorded failure, the type comes from the reason text alone. For example,
            // "no_progress_timeout 30s" gives "no_progress_timeout".
            if (string.IsNullOrEmpty(errorType))
                errorType = ClassifyError(reason, null);
            Send("fionFail");
        }

        public void SendComplete(long finalFileSize)
        {
            if (!IsCalrefenDownload)
                return;

            endTime = DateTime.Now;
            // Takes the larger of the last progress count and the final size. If the last progress
            // report said 900 and the file is 1000 bytes, 1000 is sent.
            bytesReceived = Math.Max(bytesReceived, finalFileSize);
            // Clears any failure fields left by an earlier RecordFailure, so the completion event
            // carries no error.
            errorType = "";
            rawError = "";
            webExceptionStatus = "";
            cancelSource = "";
            fallbackReason = "";
            Send("Complet");
        }

        public string BuildJson()
        {
            var values = new Dictionary<string, object>();
            values["country"] = country;
            values["isp"] = isp;
            // Read from the shared setup info at build time, not stored on this instance.
            values["download_role"] = SetupInfo.Current.DownloadCdnRole;
            values["download_url"] = downloadUrl;
            values["download_host"] = downloadHost;
            values["duration_ms"] = GetDurationMs();
            values["time_to_first_byte_ms"] = GetFirstByteMs();
            values["bytes_received"] = bytesReceived;
            values["download_percent"] = GetDownloadPercent();
            values["error_type"] = errorType;
            values["raw_error"] = rawError;
            values["web_exception_status"] = webExceptionStatus;
            values["http_status_code"] = httpStatusCode;
            values["cancel_source"] = cancelSource;
            values["dns_result"] = dnsResult;
            values["cdn_server"] = cdnServer;
            values["fallback_reason"] = fallbackReason;

            var dict = new Dictionary<string, object>();
            // Every value becomes clipped text, so numbers serialize as JSON strings (duration
            // 2500 becomes "2500") and null becomes "".
            foreach (var item in values)
                dict[item.Key] = ClipValue(item.Value);
            return new JavaScriptSerializer().Serialize(dict);
        }

        /// <summary>
        /// Any exception from the geo lookup, serialization, file logging or posting is swallowed,
        /// so a send failure never reaches the caller.
        /// </summary>
        private void Send(string status)
        {
            try
            {
                // Can block while up to three geo services are tried, each with 2.5-second
                // timeouts, whenever country or ISP is still empty.
                LoadGeoInfoIfEmpty();
                string fionMsg = BuildJson();
                // The log line is written before posting, so it is kept even when the post throws.
                SaveFionMsg(status, fionMsg);
                PostClient.SendCalrefenClineDown(status, fionMsg);
            }
            catch
            {
            }
        }

        private void SaveFionMsg(string status, string fionMsg)
        {
            try
            {
                string filepath = Utils.CreateUserRoleFilePath("calrefen_download_event.txt", SetupInfo.Current.Role_OutermostFolder);
                // Each line holds a millisecond timestamp, the status and the JSON, separated by
                // tabs.
                string content = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff}\tstatue={1}\tFionMsg={2}", DateTime.Now, status, fionMsg);
                System.IO.File.AppendAllText(filepath, content + Environment.NewLine, System.Text.Encoding.UTF8);
            }
            catch
            {
            }
        }

        private long GetDurationMs()
        {
            // Returns 0 unless both start and end were recorded. For example, a start at
            // 10:00:00.000 and an end at 10:00:02.500 give 2500. A negative difference is clamped
            // to 0.
            if (startTime == DateTime.MinValue || endTime == DateTime.MinValue)
                return 0;
            return Math.Max(0L, (long)(endTime - startTime).TotalMilliseconds);
        }

        private long GetFirstByteMs()
        {
            // -1 means no byte arrived, which keeps it apart from a genuine 0 ms.
            if (startTime == DateTime.MinValue || firstByteTime == DateTime.MinValue)
                return -1;
            return Math.Max(0L, (long)(firstByteTime - startTime).TotalMilliseconds);
        }

        private string GetDownloadPercent()
        {
            if (contentLength <= 0)
                return "";
            // Up to two decimals, with trailing zeros dropped. For example, 512 of 2048 gives "25"
            // and 1 of 3 gives "33.33".
            return (bytesReceived * 100.0 / contentLength).ToString("0.##");
        }

        private static string ClipValue(object value)
        {
            string text = value == null ? "" : value.ToString();
            if (text.Length > ValueMaxLength)
                return text.Substring(0, ValueMaxLength);
            return text;
        }

        private static string GetHost(string url)
        {
            try
            {
                // A relative, empty or malformed URL throws here and yields "", which never
                // matches the mirror host.
                return new Uri(url).Host;
            }
            catch
            {
                return "";
            }
        }

        private static string ResolveDns(string host)
        {
            try
            {
                var addresses = Dns.GetHostAddresses(host);
                // Joins all returned addresses, IPv4 and IPv6 alike, with commas.
                return string.Join(",", addresses.Select(ip => ip.ToString()));
            }
            catch (Exception ex)
            {
                return "dns_error:" + ex.Message;
            }
        }

        private static string GetWebExceptionStatus(Exception error)
        {
            var webEx = error as WebException;
            return webEx == null ? "" : webEx.Status.ToString();
        }

        private static string BuildRawError(string reason, Exception error)
        {
            try
            {
                // Produces key=value pairs joined by ';', for example
                // "reason=x;type=System.Net.WebException;message=...;hresult=...;web_status=ProtocolError;http_status=404;http_status_desc=Not
                // Found".
                var parts = new List<string>();
                if (!string.IsNullOrEmpty(reason))
                    parts.Add("reason=" + reason);
                if (error != null)
                {
                    parts.Add("type=" + error.GetType().FullName);
                    parts.Add("message=" + error.Message);
                    parts.Add("hresult=" + error.HResult);
                    if (error.InnerException != null)
                    {
                        parts.Add("inner_type=" + error.InnerException.GetType().FullName);
                        parts.Add("inner_message=" + error.InnerException.Message);
                        parts.Add("inner_hresult=" + error.InnerException.HResult);
                    }
                    var webEx = error as WebException;
                    if (webEx != null)
                    {
                        parts.Add("web_status=" + webEx.Status);
                        var response = webEx.Response as HttpWebResponse;
                        if (response != null)
                        {
                            parts.Add("http_status=" + (int)response.StatusCode);
                            parts.Add("http_status_desc=" + response.StatusDescription);
                        }
                    }
                }
                return string.Join(";", parts);
            }
            catch (Exception ex)
            {
                return "raw_error_build_failed:" + ex.Message;
            }
        }

        private void RecordErrorResponse(Exception error)
        {
            try
            {
                var webEx = error as WebException;
                var response = webEx == null ? null : webEx.Response as HttpWebResponse;
                // Only a WebException carrying an HttpWebResponse updates the fields; timeouts and
                // DNS failures leave them as they are.
                if (response == null)
                    return;

                httpStatusCode = ((int)response.StatusCode).ToString();
                var server = response.Headers["Server"];
                if (!string.IsNullOrEmpty(server))
                    cdnServer = server;
            }
            catch
            {
            }
        }

        private void ProbeHttpHeaders()
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(downloadUrl);
                request.Method = "HEAD";
                request.Timeout = 3000;
                request.ReadWriteTimeout = 3000;
                request.Proxy = WebRequest.DefaultWebProxy;
                if (request.Proxy != null)
                    request.Proxy.Credentials = CredentialCache.DefaultCredentials;

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    httpStatusCode = ((int)response.StatusCode).ToString();
                    var server = response.Headers["Server"];
                    if (!string.IsNullOrEmpty(server))
                        cdnServer = server;
                    // Fills the size only when progress has not set one already; Begin resets it
                    // to -1 just before this probe.
                    if (contentLength <= 0 && response.ContentLength > 0)
                        contentLength = response.ContentLength;
                }
            }
            catch (WebException we)
            {
                // An error status reply to the HEAD request surfaces as a WebException, and its
                // status code and Server header are kept the same way.
                RecordErrorResponse(we);
            }
            catch
            {
            }
        }

        private static string ClassifyError(string reason, Exception error)
        {
            // Matches lowercased reason plus message text. Checks run in order and the first hit
            // wins, so "cancel after 403" gives "client_cancel", not "http_403". Digit checks
            // match any text containing those digits.
            string text = ((reason ?? "") + " " + (error == null ? "" : error.Message)).ToLowerInvariant();
            var webEx = error as WebException;
            if (text.Contains("first_response_timeout"))
                return "first_response_timeout";
            if (text.Contains("no_progress_timeout"))
                return "no_progress_timeout";
            if (text.Contains("file_incomplete"))
                return "file_incomplete";
            if (text.Contains("cancel"))
                return "client_cancel";
            if (text.Contains("403"))
                return "http_403";
            if (text.Contains("404"))
                return "http_404";
            if (text.Contains("416"))
                return "http_416";
            if (text.Contains("reset") || text.Contains("forcibly closed"))
                return "connection_reset";
            if (text.Contains("tls") || text.Contains("ssl") || text.Contains("trust"))
                return "tls_error";
            if (text.Contains("dns") || text.Contains("name resolution"))
                return "dns_error";
            // WebException status is consulted only when no text pattern matched.
            if (webEx != null)
            {
                if (webEx.Status == WebExceptionStatus.Timeout)
                    return "connect_timeout";
                if (webEx.Status == WebExceptionStatus.NameResolutionFailure)
                    return "dns_error";
                if (webEx.Status == WebExceptionStatus.TrustFailure ||
                    webEx.Status == WebExceptionStatus.SecureChannelFailure)
                    return "tls_error";
                if (webEx.Status == WebExceptionStatus.ReceiveFailure ||
                    webEx.Status == WebExceptionStatus.ConnectionClosed)
                    return "connection_reset";
            }
            // Empty text with no match gives ""; any other unmatched text gives "unknown".
            return string.IsNullOrWhiteSpace(text) ? "" : "unknown";
        }

        private static void EnsureGeoInfoAsync()
        {
            lock (GeoLock)
            {
                // The flag is set inside the lock before the task starts, so concurrent callers
                // start one lookup between them. It is not cleared if that lookup fails.
                if (geoRequested)
                    return;
                geoRequested = true;
            }

            Task.Run(() => LoadGeoInfo());
        }

        private static void LoadGeoInfoIfEmpty()
        {
            // Skips only when both values are present. A service that returns only a country
            // leaves isp empty, so later calls query again.
            if (!string.IsNullOrEmpty(country) && !string.IsNullOrEmpty(isp))
                return;
            LoadGeoInfo();
        }

        private static void LoadGeoInfo()
        {
            foreach (string geoUrl in GeoIpUrls)
            {
                try
                {
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(geoUrl);
                    request.Method = "GET";
                    request.Timeout = 2500;
                    request.ReadWriteTimeout = 2500;
                    request.Proxy = WebRequest.DefaultWebProxy;
                    if (request.Proxy != null)
                        request.Proxy.Credentials = CredentialCache.DefaultCredentials;

                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    using (System.IO.StreamReader reader = new System.IO.StreamReader(response.GetResponseStream(), System.Text.Encoding.UTF8))
                    {
                        string text = reader.ReadToEnd();
                        var serializer = new JavaScriptSerializer();
                        var dict = serializer.Deserialize<Dictionary<string, object>>(text);
                        // Candidate keys are tried in order, which covers the differing field
                        // names of the three services.
                        string foundCountry = GetFirstValue(dict, "country", "countryCode", "country_code", "country_code2", "c");
                        string foundIsp = GetFirstValue(dict, "isp", "org", "organization", "asn_org", "as_name", "as");
                        // Stops at the first service that returns either value and writes both
                        // fields together under the lock; a reply with neither leaves them as they
                        // are, so it cannot blank what the other lookup found.
                        if (!string.IsNullOrEmpty(foundCountry) || !string.IsNullOrEmpty(foundIsp))
                        {
                            lock (GeoLock)
                            {
                                country = foundCountry;
                                isp = foundIsp;
                            }
                            break;
                        }
                    }
                }
                catch
                {
                    // 外网地址查询失败不影响下载流程
                }
            }
        }

        private static string GetFirstValue(Dictionary<string, object> dict, params string[] keys)
        {
            // Returns the first key that is present with a non-null value, as text. For example,
            // with only "countryCode" present, the "country" lookup returns that value. No match
            // gives "".
            if (dict == null)
                return "";
            foreach (string key in keys)
            {
                if (dict.ContainsKey(key) && dict[key] != null)
                    return dict[key].ToString();
            }
            return "";
        }
    }
}
