// Stand-in for the licence shop (store.example): a small HTTP server on 127.0.0.1 that answers
// DirectLicence's activation and check-in requests with a refusal. It never issues a licence.
// Usage: dotnet run --project stubs/LicenceShop -- PORT
// The game is pointed at it with -neonLicenceService http://127.0.0.1:PORT/api/activate
using System;
using System.IO;
using System.Net;
using System.Text;

namespace LicenceShop
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8770;
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Console.WriteLine($"licence shop stand-in on http://127.0.0.1:{port}/api/activate (refuses every key)");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                string path = context.Request.Url.AbsolutePath;
                Console.WriteLine($"{context.Request.HttpMethod} {path} {body}");
                string reply = path.EndsWith("/check")
                    ? "{\"Ok\":true,\"Active\":false,\"Reason\":\"not issued\",\"Message\":\"This shop has issued no licence for this PC.\"}"
                    : "{\"Ok\":false,\"Message\":\"That key is not one this shop has sold.\"}";
                byte[] data = Encoding.UTF8.GetBytes(reply);
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = data.Length;
                context.Response.OutputStream.Write(data, 0, data.Length);
                context.Response.Close();
            }
        }
    }
}
