/*
 * Recognizes the image at the first argument, optionally sends requests to the address in the
 * second argument by setting the static WEBAPI, and prints each result item or "No result." for an
 * empty list.
 */
using System;
using XFyun.Recognizer;

namespace Recognize
{
    public static class Program
    {
        // Recognize <image> [address]
        public static void Main(string[] args)
        {
            if (args.Length > 1)
                XFyunRecognition.WEBAPI = args[1];
            var result = new XFyunRecognition().Recognition("{\"language\":\"cn|en\",\"location\":\"false\"}", args[0]);
            if (result.Count == 0)
                Console.WriteLine("No result.");
            foreach (var item in result)
                Console.WriteLine(item);
        }
    }
}
