/*
 * Sends a JSON body by HTTP POST to the base URL plus a path, and turns every outcome into a
 * TransportAnswer instead of throwing. Both success and HTTP error responses fill in the status,
 * the body and the server Date header. A network failure or any other exception fills in only an
 * Error text. Bodies are read through ReadBody, which stops reading soon after a size cap.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;

namespace PCSolver.Core
{
    /// <summary>실제 네트워크 전송계층. 읽는 쪽은 상한을 검사한다.</summary>
    public class HttpTransport : IServerTransport
    {
        /// <summary>
        /// 1 &lt;&lt; 20 is 1,048,576 bytes. ReadBody stops once the buffered body first exceeds
        /// this, so it can keep up to one 8192-byte chunk more.
        /// </summary>
        private const int MaxBodyBytes = 1 << 20;

        private readonly string _baseUrl;
        /// <summary>baseUrl 은 "https://api.example.com" 형식(끝의 / 는 잘라냄)</summary>
        public HttpTransport(string baseUrl)
        {
            _baseUrl = (baseUrl ?? "").TrimEnd('/');
            // The |= adds TLS 1.2 to the process-wide protocol set without removing the others. A
            // platform that rejects the flag is ignored.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch (Exception) { }
        }

        public TransportAnswer PostJson(string path, string json, string bearer, TimeSpan timeout)
        {
            try
            {
                // A 0.5 s timeout becomes 1000 ms and a 5 min timeout becomes 120000 ms. The same
                // value bounds both the response wait and each read or write.
                int ms = (int)Math.Max(1000d, Math.Min(timeout.TotalMilliseconds, 120000d)); // 1초~2분으로 묶어 멎은 연결에 걸리지 않게
                var req = (HttpWebRequest)WebRequest.Create(_baseUrl + path);
                req.Method = "POST";
                req.ContentType = "application/json; charset=utf-8";
                req.Accept = "application/json";
                req.UserAgent = "PCSolver";
                req.Timeout = ms;
                req.ReadWriteTimeout = ms;
                // Redirects are not followed, so a 3xx status comes back to the caller as it is.
                req.AllowAutoRedirect = false;
                if (!string.IsNullOrEmpty(bearer)) req.Headers["Authorization"] = "Bearer " + bearer;
                // The body is UTF-8 with no BOM, and a null json is sent as an empty body.
                // ContentLength must be set before the request stream is written.
                byte[] data = new UTF8Encoding(false).GetBytes(json ?? "");
                req.ContentLength = data.Length;
                using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);
                using (var res = (HttpWebResponse)req.GetResponse())
                    return new TransportAnswer { Status = (int)res.StatusCode, Body = ReadBody(res), ServerDate = ReadDate(res) };
            }
            catch (WebException wex)
            {
                // GetResponse throws for 4xx and 5xx, but the attached response still carries the
                // status and body, so it is reported like a normal answer.
                var her = wex.Response as HttpWebResponse;
                if (her != null) using (her) return new TransportAnswer { Status = (int)her.StatusCode, Body = ReadBody(her), ServerDate = ReadDate(her) };
                return new TransportAnswer { Error = wex.Status + ": " + wex.Message };
            }
            catch (Exception ex)
            {
                return new TransportAnswer { Error = ex.GetType().Name + ": " + ex.Message };
            }
        }

        private static DateTimeOffset? ReadDate(HttpWebResponse res)
        {
            try
            {
                DateTimeOffset d;
                string v = res.Headers[HttpResponseHeader.Date];
                // AssumeUniversal reads a date without an offset as UTC. A missing or unparsable
                // header gives null.
                if (!string.IsNullOrEmpty(v) && DateTimeOffset.TryParse(v, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out d)) return d;
            }
            catch (Exception) { }
            return null;
        }

        private static string ReadBody(HttpWebResponse res)
        {
            try
            {
                using (Stream s = res.GetResponseStream())
                {
                    if (s == null) return "";
                    var ms = new MemoryStream();
                    var buf = new byte[8192];
                    int n;
                    while ((n = s.Read(buf, 0, buf.Length)) > 0)
                    {
                        ms.Write(buf, 0, n);
                        // The check runs after each write, so the cut happens at a chunk boundary.
                        if (ms.Length > MaxBodyBytes) break; // 읽는 양을 상한으로 묶음
                    }
                    // Any read failure gives "", the same as an empty body.
                    return new UTF8Encoding(false).GetString(ms.ToArray());
                }
            }
            catch (Exception) { return ""; }
        }
    }
}
