// Stand-in for the HTTP node gateway (not the real server): connectivity and node checks, inner_gw.php, analytics uploads.
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Server
{

    sealed class Gateway
    {
        readonly StandInServer server;
        readonly HttpListener http = new HttpListener();

        public Gateway(StandInServer server)
        {
            this.server = server;
            http.Prefixes.Add("http://127.0.0.1:" + server.HttpPort + "/");
            http.Start();
            new Thread(Loop) { IsBackground = true, Name = "server-gateway" }.Start();
        }

        public void Stop()
        {
            try
            {
                http.Stop();
                http.Close();
            }
            catch (Exception)
            {
            }
        }

        void Loop()
        {
            while (http.IsListening)
            {
                HttpListenerContext c;
                try
                {
                    c = http.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    Answer(c);
                }
                catch (Exception e)
                {
                    server.Say("gateway: " + c.Request.Url.AbsolutePath + " failed: " + e.Message);
                    c.Response.Abort();
                }
            }
        }

        void Answer(HttpListenerContext c)
        {
            string path = c.Request.Url.AbsolutePath;
            string body = new StreamReader(c.Request.InputStream, Encoding.UTF8).ReadToEnd();
            if (c.Request.HttpMethod == "GET")
            {
                server.Say("gateway: GET " + c.Request.Url.PathAndQuery + " (host " + c.Request.Headers["Host"] + ") -> 200");
                Reply(c, 200, "text/plain", "OK");
                return;
            }
            if (path == "/inner_gw.php")
            {
                Settings s = server.Settings;
                string payload = s.GwPayload ?? (s.GwCode == 0 ? "127.0.0.1:" + s.GamePort : "");
                string json = "{\"Code\":" + s.GwCode + ",\"Message\":\"" + Escape(s.GwMessage) + "\",\"Payload\":\"" + Escape(payload) + "\"}";
                server.Say("gateway: POST /inner_gw.php (clVersion " + Field(body, "clVersion") + ", pl " + Field(body, "pl")
                    + ", vp " + (Field(body, "vp") ?? "").Length + " chars) -> " + json);
                Reply(c, 200, "application/json", json);
                return;
            }
            if (path == "/esNData.php" || path == "/esGData.php" || path == "/esTData.php")
            {
                string adata = Field(body, "adata");
                server.Say("gateway: " + path.Substring(1, 7) + " report: " + (adata == null ? "(no adata field)" : Decrypt(adata)));
                Reply(c, 200, "text/plain", "OK");
                return;
            }
            server.Say("gateway: POST " + path + " -> 404");
            Reply(c, 404, "text/plain", "not found");
        }

        static void Reply(HttpListenerContext c, int status, string type, string text)
        {
            byte[] b = Encoding.UTF8.GetBytes(text);
            c.Response.StatusCode = status;
            c.Response.ContentType = type;
            c.Response.ContentLength64 = b.Length;
            c.Response.OutputStream.Write(b, 0, b.Length);
            c.Response.Close();
        }

        // AES-128-CBC, PKCS7, zero key and IV: the client's KRIJ128 upload encryption.
        static string Decrypt(string base64)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = new byte[16];
                aes.IV = new byte[16];
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                byte[] data = Convert.FromBase64String(base64);
                using (ICryptoTransform d = aes.CreateDecryptor())
                {
                    return Encoding.UTF8.GetString(d.TransformFinalBlock(data, 0, data.Length));
                }
            }
        }

        static string Field(string form, string name)
        {
            foreach (string pair in form.Split('&'))
            {
                int eq = pair.IndexOf('=');
                if (eq > 0 && Uri.UnescapeDataString(pair.Substring(0, eq)) == name)
                {
                    return Uri.UnescapeDataString(pair.Substring(eq + 1).Replace('+', ' '));
                }
            }
            return null;
        }

        static string Escape(string s)
        {
            return (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
        }
    }
}
