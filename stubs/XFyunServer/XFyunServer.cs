// A stand-in for the XFyun handwriting OCR web API, for runs and tests on this machine: it checks the
// app and the checksum that the client sends, and tesseract does the recognition.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace XFyunServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Start(args[0], args[1]);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Serves on the prefix from a background thread, accepting the APPID/APIKey pairs listed in
        /// the apps file (app.json's shape).
        /// </summary>
        public static void Start(string prefix, string appsFile)
        {
            var apps = new Dictionary<string, string>();
            foreach (var app in JObject.Parse(File.ReadAllText(appsFile))["App"])
                apps[(string)app["APPID"]] = (string)app["APIKey"];
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(() => { while (true) Answer(listener.GetContext(), apps); }) { IsBackground = true }.Start();
        }

        private static void Answer(HttpListenerContext context, Dictionary<string, string> apps)
        {
            var headers = context.Request.Headers;
            string body = new StreamReader(context.Request.InputStream).ReadToEnd();
            object answer;
            if (!apps.TryGetValue(headers["X-Appid"] ?? "", out string apiKey)
                || headers["X-Checksum"] != Md5(apiKey + headers["X-CurTime"] + headers["X-Param"]))
                answer = new { code = "1", desc = "illegal access" };
            else
                answer = Recognize(body);
            byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer));
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private static object Recognize(string body)
        {
            string file = Path.GetTempFileName();
            try
            {
                // The client writes the Base64 as it is, not URL-encoded.
                File.WriteAllBytes(file, Convert.FromBase64String(body.Substring("image=".Length)));
                // The language in X-Param is never read here, and tesseract always runs with
                // English only, whereas the real XFyun service takes the recognition language from
                // X-Param.
                var start = new ProcessStartInfo("tesseract", $"\"{file}\" stdout -l eng")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                using (var tesseract = Process.Start(start))
                {
                    string text = tesseract.StandardOutput.ReadToEnd();
                    tesseract.StandardError.ReadToEnd();
                    tesseract.WaitForExit();
                    if (tesseract.ExitCode == 0)
                    {
                        var lines = text.Split('\n').Select(l => l.Trim()).Where(l => l != "")
                            .Select(l => new { word = new[] { new { content = l } } });
                        return new { code = "0", desc = "success", data = new { block = new[] { new { type = "text", line = lines } } } };
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            finally
            {
                File.Delete(file);
            }
            return new { code = "2", desc = "image can't be read" };
        }

        private static string Md5(string s)
        {
            using (var md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(s)).Select(b => b.ToString("x2")));
        }
    }
}
