// Stand-in for the time-clock server: the real one can't be had here. It answers the three calls
// that ApiClient makes, on 127.0.0.1 only. Activation, the licence check, is always refused.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace DalriTec.Stubs
{
    internal static class Program
    {
        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer();
        private static readonly Dictionary<string, int> ScanCounts = new Dictionary<string, int>();
        private static string _pendingCommand;

        private static void Main(string[] args)
        {
            var port = args.Length > 0 ? args[0] : "5080";
            var personnel = File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "personnel.txt"))
                .Select(line => line.Split('\t'))
                .ToDictionary(parts => parts[0], parts => parts[1]);

            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("Listening on http://127.0.0.1:" + port + "/ (commands: restart, update URL)");

            // A line typed on the console is handed out once, at the next poll.
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    Interlocked.Exchange(ref _pendingCommand, line.Trim());
                }
            }) { IsBackground = true }.Start();

            while (true)
            {
                var context = listener.GetContext();
                var request = context.Request;
                string body;
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }

                int status;
                object reply;
                var key = request.Headers["X-License-Key"];
                if (request.Url.AbsolutePath == "/api/device/activate")
                {
                    status = 403;
                    reply = Message("Lisans anahtarı geçersiz.");
                }
                else if (string.IsNullOrEmpty(key))
                {
                    status = 401;
                    reply = Message("Lisans anahtarı eksik.");
                }
                else if (request.Url.AbsolutePath == "/api/device/scan")
                {
                    var fields = Serializer.Deserialize<Dictionary<string, object>>(body);
                    var uid = fields != null && fields.ContainsKey("card_uid") ? Convert.ToString(fields["card_uid"]) : "";
                    if (!personnel.ContainsKey(uid))
                    {
                        status = 404;
                        reply = Message("Kart tanımlı değil.");
                    }
                    else
                    {
                        int count;
                        ScanCounts.TryGetValue(uid, out count);
                        ScanCounts[uid] = count + 1;
                        status = 200;
                        reply = new Dictionary<string, object>
                        {
                            { "personnel_name", personnel[uid] },
                            { "direction", count % 2 == 0 ? "GİRİŞ" : "ÇIKIŞ" },
                            { "logged_at", DateTime.UtcNow.ToString("s") + "Z" }
                        };
                    }
                }
                else if (request.Url.AbsolutePath == "/api/device/poll")
                {
                    var command = Interlocked.Exchange(ref _pendingCommand, null) ?? "";
                    status = 200;
                    reply = new Dictionary<string, object>
                    {
                        { "restart", command == "restart" },
                        { "update", command.StartsWith("update ") },
                        { "update_url", command.StartsWith("update ") ? command.Substring(7).Trim() : null }
                    };
                }
                else
                {
                    status = 404;
                    reply = Message("Bulunamadı.");
                }

                var bytes = Encoding.UTF8.GetBytes(Serializer.Serialize(reply));
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
                Console.WriteLine(request.HttpMethod + " " + request.Url.AbsolutePath + " -> " + status);
            }
        }

        private static Dictionary<string, object> Message(string text)
        {
            return new Dictionary<string, object> { { "message", text } };
        }
    }
}
