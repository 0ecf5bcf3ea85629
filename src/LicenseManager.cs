using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace InputEnhancer
{
    /// <summary>
    /// Hardware ID, licence-server requests and the signed local session used by LicenseForm.
    /// </summary>
    public static class LicenseManager
    {
        // The licence server's public key. Its private half is held by the server alone.
        private const string ServerPublicKeyXml =
            "<RSAKeyValue><Modulus>qNnprq7w932JTI73XtNxOhrYbu6Yvz0JP1P2e6rLRzztI+XljS+32Rqsi+QpZEze0szVIWm7Cxg//OPD91lS0D99hHcFKnEUc+K1Tm8Pa+46tcUw98zCJpzgsNQcAt4xjqRAmd7wC9kfVelSOVWUdcqS6xq+LQVzUGLdX0i6FQETpgZYsLBkZhzrZVmBWPQz6Xc3tmC6gsw82I/b16unj+W2wPqJEHDT7KLio0DSjcTsjgnMWWTrtWshpzjSITIj4mB70FWacKXG5rW8vCCrCBKtBG1QZRljPwn0LZppcEGq2OQ7dTcWJ+qHSgma6FsJkarTsPee4PHwZUypKKV7VQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// This PC's hardware ID: a SHA-256 hex hash of the machine's own identifiers, the same on
        /// every call.
        /// </summary>
        public static string GetHardwareId()
        {
            string ids = Environment.MachineName + "|" + Environment.ProcessorCount + "|" + Environment.OSVersion.Platform;
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(ids))).Replace("-", "");
        }

        public static string GetShortHwid()
        {
            return GetHardwareId().Substring(0, 16);
        }

        /// <summary>
        /// The licence server's base address, from INPUTENHANCER_SERVER_URL, without a trailing slash.
        /// </summary>
        public static string GetServerUrl()
        {
            string url = Environment.GetEnvironmentVariable("INPUTENHANCER_SERVER_URL");
            return (string.IsNullOrEmpty(url) ? "http://localhost:5080" : url).TrimEnd('/');
        }

        /// <summary>
        /// Sends body as UTF-8 JSON and returns the reply's body, also for an error status. code is
        /// the HTTP status, or 0 when no reply came at all.
        /// </summary>
        public static string HttpRequest(string method, string url, string body, int timeoutMs, out int code)
        {
            code = 0;
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = method;
                req.ContentType = "application/json; charset=utf-8";
                req.Timeout = timeoutMs;
                req.ReadWriteTimeout = timeoutMs;
                if (body != null)
                {
                    byte[] data = Encoding.UTF8.GetBytes(body);
                    using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);
                }
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                    return ReadBody(resp, out code);
            }
            catch (WebException ex)
            {
                HttpWebResponse resp = ex.Response as HttpWebResponse;
                if (resp == null) return null;
                using (resp) return ReadBody(resp, out code);
            }
            catch (Exception) { return null; }
        }

        private static string ReadBody(HttpWebResponse resp, out int code)
        {
            code = (int)resp.StatusCode;
            using (StreamReader r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) return r.ReadToEnd();
        }

        /// <summary>
        /// The text made safe inside a JSON string literal.
        /// </summary>
        public static string EscapeJson(string s)
        {
            string quoted = new JavaScriptSerializer().Serialize(s ?? "");
            return quoted.Substring(1, quoted.Length - 2);
        }

        /// <summary>
        /// The string value of key in a JSON object, or null when there is none.
        /// </summary>
        public static string ExtractJsonString(string json, string key)
        {
            if (string.IsNullOrEmpty(json)) return null;
            try
            {
                object value;
                return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json).TryGetValue(key, out value) ? value as string : null;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// True only when signature is the server's Base64 RSA signature (SHA-256, PKCS#1 v1.5)
        /// over the UTF-8 bytes of username + "|" + hwid.
        /// </summary>
        public static bool VerifyRsaSignature(string username, string hwid, string signature)
        {
            try
            {
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(ServerPublicKeyXml);
                    return rsa.VerifyData(Encoding.UTF8.GetBytes(username + "|" + hwid), CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(signature));
                }
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Writes the verified session to InputEnhancer\session.json in the user's application data.
        /// </summary>
        public static void SaveLocalSession(string username, string hwid, string signature)
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "InputEnhancer");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "session.json"), string.Format("{{\"username\":\"{0}\",\"hwid\":\"{1}\",\"signature\":\"{2}\"}}",
                EscapeJson(username), EscapeJson(hwid), EscapeJson(signature)));
        }
    }
}
