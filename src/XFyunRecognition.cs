/*
 * Posts an image file to a handwriting-recognition web API and returns the recognized text. On
 * construction, app ids and API keys are read from app.json into a static map. Each call picks a
 * pair by the instance's index, signs the request with an MD5 checksum and sends the base64 image
 * as a form body. If the response is not a success, the index advances and the call is retried
 * with the next pair, until each pair has been tried once. On success the result is the text, the
 * elapsed milliseconds and "v1"; otherwise it is an empty list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace XFyun.Recognizer
{
    public class XFyunRecognition
    {
        public static string WEBAPI = "https://webapi.xfyun.cn/v1/service/v1/ocr/handwriting";
        /// <summary>
        /// Shared by all instances, while every constructor reloads app.json into it; a repeated
        /// APPID keeps the last key read.
        /// </summary>
        private static Dictionary<string, string> apps = new Dictionary<string, string>();

        /// <summary>
        /// Position in apps of the pair to use next; GetAppId wraps it back to 0.
        /// </summary>
        private int index = 0;

        public XFyunRecognition()
        {
            Init();
        }

        private void Init()
        {
            try
            {
                // Resolved against the current working directory; if the file is absent, apps is
                // left as it was and no error is raised.
                string appPath = Path.Combine(Environment.CurrentDirectory, "app.json");
                if (File.Exists(appPath))
                {
                    string json = File.ReadAllText(appPath);
                    dynamic jsonObject = JsonConvert.DeserializeObject(json);
                    if (jsonObject != null && jsonObject.App != null)
                    {
                        foreach (var item in jsonObject.App)
                        {
                            apps[item.APPID.ToString()] = item.APIKey.ToString();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

        private KeyValuePair<string, string> GetAppId()
        {
            // With 3 pairs and index 3, it resets to 0. With no pairs, ElementAt throws, and
            // Recognition catches this and returns an empty list.
            if (index > apps.Count - 1)
                index = 0;
            return apps.ElementAt(index);
        }

        public List<object> Recognition(string param, string image)
        {
            return Recognition(param, image, 0);
        }

        private List<object> Recognition(string param, string image, int attempt)
        {
            List<object> result = new List<object>();

            try
            {
                var appConfig = GetAppId();
                Stopwatch stopwatch = Stopwatch.StartNew();

                // ASCII encoding turns any non-ASCII character in param into '?' before base64.
                string xParam = Convert.ToBase64String(Encoding.ASCII.GetBytes(param));

                // Whole seconds since the Unix epoch, sent unchanged as X-CurTime so the server
                // can recompute the checksum.
                string xTime = Convert.ToInt64((DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, 0)).TotalSeconds).ToString();
                // Concatenation order is API key, then time, then base64 param; the key itself is
                // never sent, only the app id.
                string xCheckSum = Md5($"{appConfig.Value}{xTime}{xParam}");

                byte[] data = File.ReadAllBytes(image);
                string image64 = Convert.ToBase64String(data);
                var body = "image=" + image64;

                var webRequest = (HttpWebRequest)WebRequest.Create(WEBAPI);
                webRequest.Method = "POST";
                webRequest.ContentType = "application/x-www-form-urlencoded";
                webRequest.Headers["X-Appid"] = appConfig.Key;
                webRequest.Headers["X-CurTime"] = xTime;
                webRequest.Headers["X-Param"] = xParam;
                webRequest.Headers["X-Checksum"] = xCheckSum;

                webRequest.ContentLength = Encoding.UTF8.GetByteCount(body);
                using (var stream = webRequest.GetRequestStream())
                using (var swriter = new StreamWriter(stream, Encoding.GetEncoding("gb2312")))
                {
                    swriter.Write(body);
                }

                string resultStr = string.Empty;
                using (var response = webRequest.GetResponse() as HttpWebResponse)
                using (var streamReader = new StreamReader(response.GetResponseStream(), Encoding.GetEncoding("UTF-8")))
                {
                    resultStr = streamReader.ReadToEnd();
                }

                stopwatch.Stop();

                string text = "";
                if (!GetRecognitionResult(resultStr, ref text))
                {
                    // A failed response moves this instance's index to the next key, so its later
                    // calls also start from that key.
                    index++;
                    // attempt counts the pairs already tried: with 3 pairs, attempts 0, 1 and 2
                    // run, then an empty list is returned. Exceptions such as network errors skip
                    // this retry and land in the catch below.
                    if (attempt + 1 < apps.Count)
                        return Recognition(param, image, attempt + 1);
                    return result;
                }

                result.Add(text);
                result.Add(stopwatch.ElapsedMilliseconds);
                result.Add("v1");
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }

            return result;
        }

        private bool GetRecognitionResult(string json, ref string result)
        {
            try
            {
                if (!string.IsNullOrEmpty(json))
                {
                    dynamic jsonObject = JsonConvert.DeserializeObject(json);
                    // Only a code of "0" counts as success. Word contents from every line and
                    // block are joined with no separator.
                    if (jsonObject.code.ToString() == "0")
                    {
                        foreach (var block in jsonObject.data.block)
                        {
                            foreach (var line in block.line)
                            {
                                foreach (var word in line.word)
                                {
                                    result += word.content.ToString();
                                }
                            }
                        }
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
            return false;
        }

        public string Md5(string s)
        {
            MD5 md5 = new MD5CryptoServiceProvider();
            byte[] bytes = Encoding.UTF8.GetBytes(s);
            bytes = md5.ComputeHash(bytes);
            md5.Clear();

            string ret = "";
            for (int i = 0; i < bytes.Length; i++)
            {
                // Each byte becomes two lowercase hex digits, for example 0x0a gives "0a", so the
                // 16-byte hash yields 32 characters.
                ret += Convert.ToString(bytes[i], 16).PadLeft(2, '0');
            }

            return ret.PadLeft(32, '0');
        }
    }
}
