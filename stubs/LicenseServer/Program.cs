// Stand-in for the licence and checkout server (a sign-in and billing service, not rebuilt here).
// It keeps accounts in memory and answers the routes LicenseForm calls, but it always refuses:
// every account stays "pending", nothing is signed, it holds no key, and billing stays unpaid.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace LicenseServer
{
    internal class Account
    {
        public string Password, Email, Hwid;
    }

    internal static class Program
    {
        private static readonly Dictionary<string, Account> accounts = new Dictionary<string, Account>();
        private static readonly JavaScriptSerializer json = new JavaScriptSerializer();

        private static void Main(string[] args)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(args.Length > 0 ? args[0] : "http://localhost:5080/");
            listener.Start();
            Console.WriteLine("Licence server stand-in listening on " + string.Join(" ", listener.Prefixes));
            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                string body;
                using (StreamReader r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
                int status;
                object reply = Handle(ctx.Request.HttpMethod, ctx.Request.Url.AbsolutePath, body, out status);
                byte[] data = Encoding.UTF8.GetBytes(json.Serialize(reply));
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = "application/json; charset=utf-8";
                ctx.Response.OutputStream.Write(data, 0, data.Length);
                ctx.Response.Close();
                Console.WriteLine(ctx.Request.HttpMethod + " " + ctx.Request.Url.AbsolutePath + " " + status);
            }
        }

        private static object Handle(string method, string path, string body, out int status)
        {
            Dictionary<string, object> req;
            try { req = json.Deserialize<Dictionary<string, object>>(body); }
            catch (Exception) { req = null; }
            if (method != "POST" || req == null) return Error(400, "Pedido inválido.", out status);

            string user = Field(req, "username");
            Account acc;
            accounts.TryGetValue(user, out acc);
            switch (path)
            {
                case "/api/auth/register":
                    if (acc != null) return Error(409, "Este usuário já existe. Escolha outro ou entre na conta.", out status);
                    accounts[user] = new Account { Password = Field(req, "password"), Email = Field(req, "email"), Hwid = Field(req, "hwid") };
                    status = 200;
                    return new Dictionary<string, string> { { "status", "pending" }, { "username", user } };
                case "/api/auth/login":
                    if (acc == null || acc.Password != Field(req, "password")) return Error(401, "Usuário ou senha incorretos.", out status);
                    if (acc.Hwid != Field(req, "hwid")) return Error(403, "Esta conta está vinculada a outro PC.", out status);
                    status = 200;
                    return new Dictionary<string, string> { { "status", "pending" }, { "username", user } };
                case "/api/auth/verify":
                case "/api/billing/checkout":
                    if (acc == null) return Error(404, "Conta não encontrada.", out status);
                    if (acc.Hwid != Field(req, "hwid")) return Error(403, "Esta conta está vinculada a outro PC.", out status);
                    status = 200;
                    if (path == "/api/auth/verify") return new Dictionary<string, string> { { "status", "pending" } };
                    return new Dictionary<string, string> { { "checkoutUrl", "https://checkout.invalid/pay/" + Uri.EscapeDataString(user) } };
                default:
                    return Error(404, "Rota não encontrada.", out status);
            }
        }

        private static string Field(Dictionary<string, object> req, string key)
        {
            object value;
            return req.TryGetValue(key, out value) ? value as string ?? "" : "";
        }

        private static object Error(int code, string message, out int status)
        {
            status = code;
            return new Dictionary<string, string> { { "error", message } };
        }
    }
}
