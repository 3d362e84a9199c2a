// Runs every stand-in on the URL that the data file gives it, until the process is stopped.
using System;
using System.IO;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var data = JObject.Parse(File.ReadAllText(args.Length > 0 ? args[0] : "web/App_Data/data.json"));
            foreach (var standIn in StandIn.StartAll(data))
            {
                Console.WriteLine(standIn.GetType().Name + " on " + standIn.UrlFrom(data));
            }
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
