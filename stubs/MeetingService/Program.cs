// Stand-in for the meeting web service, not the service itself: a small HttpListener program on 127.0.0.1 that
// serves the add-in's API from a data folder, service.json and the files it names.
// Usage: mono MeetingService.exe <port> <data folder>
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace MeetingService
{
    /// <summary>
    /// The API under /api/outlook-plugin/v1/ answers only accounts of service.json, by basic authentication;
    /// the files under /files/ (logo, icon, terms, change log, installer) are served to anyone.
    /// </summary>
    internal static class Program
    {
        private const string ApiPath = "/api/outlook-plugin/v1/";
        private const string FilesPath = "/files/";

        private static void Main(string[] args)
        {
            var baseUrl = string.Format("http://127.0.0.1:{0}", int.Parse(args[0]));
            var dataFolder = Path.GetFullPath(args[1]);
            var data = JObject.Parse(File.ReadAllText(Path.Combine(dataFolder, "service.json")));

            var listener = new HttpListener();
            listener.Prefixes.Add(baseUrl + "/");
            listener.Start();
            Console.WriteLine("Meeting service stand-in at {0}{1}", baseUrl, ApiPath);

            while (true)
            {
                var context = listener.GetContext();
                try
                {
                    Answer(context, data, dataFolder, baseUrl + FilesPath);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        private static void Answer(HttpListenerContext context, JObject data, string dataFolder, string filesUrl)
        {
            var request = context.Request;
            var response = context.Response;
            var path = request.Url.AbsolutePath;

            if (path.StartsWith(FilesPath))
            {
                var file = Path.Combine(dataFolder, Path.GetFileName(path));
                if (File.Exists(file))
                {
                    Write(response, File.ReadAllBytes(file), "application/octet-stream");
                }
                else
                {
                    response.StatusCode = 404;
                }
                return;
            }

            var account = FindAccount(request, data);
            if (account == null)
            {
                response.StatusCode = 401;
                response.AddHeader("WWW-Authenticate", "Basic realm=\"meetings\"");
                return;
            }

            switch (request.HttpMethod + " " + path)
            {
                case "GET " + ApiPath + "vmrs/default":
                    if (account["room"].Type == JTokenType.Null)
                    {
                        response.StatusCode = 404;
                    }
                    else
                    {
                        WriteJson(response, account["room"]);
                    }
                    break;
                case "GET " + ApiPath + "branding":
                    var branding = (JObject)data["branding"].DeepClone();
                    foreach (var name in new[] { "logo", "icon", "tos" })
                    {
                        branding["service"][name] = filesUrl + branding["service"][name];
                    }
                    WriteJson(response, branding);
                    break;
                case "GET " + ApiPath + "latest-software":
                    var latest = (JObject)data["latest"].DeepClone();
                    using (var sha1 = SHA1.Create())
                    {
                        var installer = File.ReadAllBytes(Path.Combine(dataFolder, (string)latest["download"]));
                        latest["checksum"] = BitConverter.ToString(sha1.ComputeHash(installer)).Replace("-", "");
                    }
                    latest["download"] = filesUrl + latest["download"];
                    latest["changelog"] = filesUrl + latest["changelog"];
                    WriteJson(response, latest);
                    break;
                case "POST " + ApiPath + "exception":
                    string report;
                    using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                    {
                        report = reader.ReadToEnd();
                    }
                    File.WriteAllText(Path.Combine(dataFolder, string.Format("exception-{0:yyyyMMdd-HHmmss-fff}.json", DateTime.Now)), report);
                    Console.WriteLine("Error report received: {0}", report);
                    break;
                default:
                    response.StatusCode = 404;
                    break;
            }
        }

        /// <summary>
        /// The account whose user and password the request's basic credentials give, or null.
        /// </summary>
        private static JToken FindAccount(HttpListenerRequest request, JObject data)
        {
            var header = request.Headers["Authorization"];
            if (header == null || !header.StartsWith("Basic "))
            {
                return null;
            }
            var credentials = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6))).Split(new[] { ':' }, 2);
            return data["accounts"].FirstOrDefault(a => credentials.Length == 2 &&
                (string)a["user"] == credentials[0] && (string)a["password"] == credentials[1]);
        }

        private static void WriteJson(HttpListenerResponse response, JToken json)
        {
            Write(response, Encoding.UTF8.GetBytes(json.ToString()), "application/json");
        }

        private static void Write(HttpListenerResponse response, byte[] body, string contentType)
        {
            response.ContentType = contentType;
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
        }
    }
}
