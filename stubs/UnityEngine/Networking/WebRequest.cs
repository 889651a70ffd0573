// Stand-in for the Unity engine (not Unity's code): HTTP requests (UnityWebRequest, WWWForm, JsonUtility).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace UnityEngine
{
    public class WWWForm
    {
        private readonly StringBuilder body = new StringBuilder();

        public void AddField(string fieldName, string value)
        {
            if (body.Length > 0)
            {
                body.Append('&');
            }
            body.Append(Escape(fieldName)).Append('=').Append(Escape(value ?? ""));
        }

        internal byte[] data
        {
            get { return Encoding.UTF8.GetBytes(body.ToString()); }
        }

        // application/x-www-form-urlencoded: unreserved characters kept, space as '+', everything else %XX of UTF-8.
        private static string Escape(string s)
        {
            StringBuilder sb = new StringBuilder();
            foreach (byte b in Encoding.UTF8.GetBytes(s))
            {
                char c = (char)b;
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '-' || c == '_' || c == '.' || c == '*')
                {
                    sb.Append(c);
                }
                else if (c == ' ')
                {
                    sb.Append('+');
                }
                else
                {
                    sb.Append('%').Append(b.ToString("X2"));
                }
            }
            return sb.ToString();
        }
    }

    public static class JsonUtility
    {
        // As in Unity: empty input gives the default, text that is not JSON throws ArgumentException.
        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrEmpty(json))
            {
                return default(T);
            }
            try
            {
                // Newtonsoft also fills public properties, dictionaries and top-level arrays,
                // which Unity's JsonUtility does not, so some JSON that Unity would ignore or
                // reject is read here.
                return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(json);
            }
            catch (Newtonsoft.Json.JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message, e);
            }
        }
    }
}

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        internal byte[] bytes;

        public string text
        {
            get { return bytes == null ? null : Encoding.UTF8.GetString(bytes); }
        }
    }

    public class UnityWebRequestAsyncOperation : IStandInWait
    {
        private readonly UnityWebRequest request;

        internal UnityWebRequestAsyncOperation(UnityWebRequest request)
        {
            this.request = request;
        }

        bool IStandInWait.KeepWaiting
        {
            get { return !request.isDone; }
        }
    }

    public class UnityWebRequest : IDisposable
    {

        private readonly string url;
        private readonly string method;
        private readonly byte[] body;
        private HttpWebRequest http;
        private volatile bool done;
        private string errorText;
        private long code;

        private UnityWebRequest(string url, string method, byte[] body)
        {
            this.url = url;
            this.method = method;
            this.body = body;
            downloadHandler = new DownloadHandler();
        }

        public static UnityWebRequest Get(string uri)
        {
            return new UnityWebRequest(uri, "GET", null);
        }

        public static UnityWebRequest Post(string uri, WWWForm formData)
        {
            return new UnityWebRequest(uri, "POST", formData.data);
        }

        public DownloadHandler downloadHandler { get; private set; }

        public bool isDone
        {
            get { return done; }
        }

        public long responseCode
        {
            get { return code; }
        }

        public bool isNetworkError
        {
            get { return done && code == 0 && errorText != null; }
        }

        public bool isHttpError
        {
            get { return done && code != 0 && (code < 200 || code > 299); }
        }

        public string error
        {
            get { return errorText; }
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (http != null || done)
            {
                throw new InvalidOperationException("UnityWebRequest has already been sent; its method cannot be changed");
            }
            try
            {
                http = (HttpWebRequest)WebRequest.Create(MapUrl(url));
                http.Method = method;
                http.Proxy = null;
                http.KeepAlive = false;
                http.ServicePoint.Expect100Continue = false;
                new Thread(Run) { IsBackground = true }.Start();
            }
            catch (Exception e)
            {
                errorText = e.Message;
                done = true;
            }
            return new UnityWebRequestAsyncOperation(this);
        }

        public void Dispose()
        {
            if (!done && http != null)
            {
                http.Abort();
            }
        }

        private void Run()
        {
            HttpWebResponse response = null;
            try
            {
                if (body != null)
                {
                    http.ContentType = "application/x-www-form-urlencoded";
                    http.ContentLength = body.Length;
                    using (Stream s = http.GetRequestStream())
                    {
                        s.Write(body, 0, body.Length);
                    }
                }
                response = (HttpWebResponse)http.GetResponse();
            }
            catch (WebException e) when (e.Response is HttpWebResponse)
            {
                response = (HttpWebResponse)e.Response;
            }
            catch (WebException e)
            {
                errorText = e.Status == WebExceptionStatus.Timeout ? "Request timeout"
                    : e.Status == WebExceptionStatus.ConnectFailure ? "Cannot connect to destination host"
                    : e.Status == WebExceptionStatus.NameResolutionFailure ? "Cannot resolve destination host"
                    : e.Message;
            }
            catch (Exception e)
            {
                errorText = e.Message;
            }
            if (response != null)
            {
                try
                {
                    int status = (int)response.StatusCode;
                    string reason = response.StatusDescription;
                    using (response)
                    using (Stream s = response.GetResponseStream())
                    using (MemoryStream m = new MemoryStream())
                    {
                        s.CopyTo(m);
                        downloadHandler.bytes = m.ToArray();
                    }
                    if (status < 200 || status > 299)
                    {
                        errorText = "HTTP/1.1 " + status + " " + reason;
                    }
                    code = status;
                }
                catch (Exception e)
                {
                    errorText = e.Message;
                }
            }
            done = true;
        }

        // GAME_HOST_MAP="host=address:port,...": a request to a mapped host goes to http://address:port, same path and query.
        private static string MapUrl(string url)
        {
            Dictionary<string, string> hostMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string entry in (Environment.GetEnvironmentVariable("GAME_HOST_MAP") ?? "").Split(','))
            {
                int eq = entry.IndexOf('=');
                if (eq > 0)
                {
                    hostMap[entry.Substring(0, eq).Trim()] = entry.Substring(eq + 1).Trim();
                }
            }
            Uri uri = new Uri(url);
            string target;
            return hostMap.TryGetValue(uri.Host, out target) ? "http://" + target + uri.PathAndQuery : url;
        }
    }
}
