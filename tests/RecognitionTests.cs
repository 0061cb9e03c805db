/*
 * Two stub servers run on free loopback ports: one accepts only the app "known" and the other only
 * "other". The static constructor writes app.json, which lists an unknown app and "known", into a
 * fresh temporary directory that it makes the current directory. Each test points the static
 * WEBAPI at a service and recognizes an image from the data folder beside the test binaries. A
 * success gives text, an elapsed long and "v1"; a refusal or a missing image gives an empty list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

// The tests share the library's static key table, WEBAPI and the current directory.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace XFyun.Recognizer.Tests
{
    public class RecognitionTests
    {
        private static readonly string Service;
        private static readonly string RefusingService;

        static RecognitionTests()
        {
            // Every call is first refused for the unknown app, then turns to the known one.
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            Environment.CurrentDirectory = dir;
            File.WriteAllText("app.json", "{\"App\":[{\"APPID\":\"unknown\",\"APIKey\":\"k0\"},{\"APPID\":\"known\",\"APIKey\":\"k1\"}]}");
            File.WriteAllText("known.json", "{\"App\":[{\"APPID\":\"known\",\"APIKey\":\"k1\"}]}");
            File.WriteAllText("other.json", "{\"App\":[{\"APPID\":\"other\",\"APIKey\":\"k2\"}]}");
            Service = StartService("known.json");
            RefusingService = StartService("other.json");
        }

        private static string StartService(string appsFile)
        {
            // Port 0 makes the system pick a free port; the listener is stopped at once so the
            // stub's HttpListener can bind that port.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            string prefix = $"http://127.0.0.1:{((IPEndPoint)free.LocalEndpoint).Port}/";
            free.Stop();
            XFyunServer.Program.Start(prefix, appsFile);
            // HttpListener answers every path under its prefix, so the stub serves this route
            // without registering it.
            return prefix + "v1/service/v1/ocr/handwriting";
        }

        private static List<object> Recognize(string service, string image)
        {
            XFyunRecognition.WEBAPI = service;
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", image);
            return new XFyunRecognition().Recognition("{\"language\":\"cn|en\",\"location\":\"false\"}", path);
        }

        [Fact]
        public void OneLineImageGivesTextElapsedMsAndVersion()
        {
            var result = Recognize(Service, "hello.png");
            // Comparing result[1] with itself means only the text and "v1" must match exactly
            // here, and the next line checks only the elapsed value's type.
            Assert.Equal(new object[] { "HELLO", result[1], "v1" }, result);
            Assert.IsType<long>(result[1]);
        }

        [Fact]
        public void TwoLineImageGivesBothLinesInOrder()
        {
            // The stub returns one entry per non-empty tesseract line, and the expected value
            // shows both lines joined in order with no separator.
            Assert.Equal("HELLOWORLD", Recognize(Service, "two-lines.png")[0]);
        }

        [Fact]
        public void RefusedKeysOrMissingImageGiveEmptyList()
        {
            // RefusingService knows neither app in app.json, so each request is answered "illegal
            // access"; a missing file is also expected to give an empty list rather than an
            // exception.
            Assert.Empty(Recognize(RefusingService, "hello.png"));
            Assert.Empty(Recognize(Service, "missing.png"));
        }
    }
}
