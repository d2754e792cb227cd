/*
 * Entry point that picks its mode from the running executable's file name. One name replies once
 * with the host name, another runs the browser message loop, and anything else exits or prints
 * usage. Standard error becomes an auto-flushing log used by Debug, while standard output carries
 * only framed messages. It also holds the Newtonsoft.Json helpers that turn Message and Response
 * objects into JSON and back.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net;
using System.Reflection;

namespace BridaDor
{
    /* 
On the browser side, the incoming socket is a single message,
the full Message is json, here is a summerised version
with some example values:
{
    "serviceType": "YOURSERVICE",
    "action": "fancy()",
    "args" : [
        "arg1",
        "arg2",
        "arg3",
    ]
}
     
    **/

    class Program
    {

        public const String MANAGEMENT = "MANAGEMENT";

        public static void Debug(String message)
        {
            Console.Error.WriteLine(message);
        }
    
        static void Main(string[] args)
        {

            // AutoFlush writes each log line out immediately instead of waiting for a buffer to
            // fill.
            var logger = new StreamWriter(Console.OpenStandardError());
            logger.AutoFlush = true;
            Console.SetError(logger);

            var outs = new StreamWriter(Console.OpenStandardOutput());
            Console.SetOut(outs);


            String exe;

            exe = Assembly.GetEntryAssembly().Location;

            if (exe.EndsWith("Hostname4WebExt.exe"))
            {
                showHostname();
            }
            else if (exe.EndsWith("DeviceDrivers4WebExt.exe"))
            {
                Debug("Starting device drivers");
                new BrowserConnection().Start();
            }
            else if (args.Length > 0 && "--remote".Equals(args[0]))
            {
                return;
            } else {
                Console.Error.WriteLine("Usage: "+Environment.NewLine);
                    Console.Error.WriteLine("  <no arg>: show hostname" + Environment.NewLine);
                Console.Error.WriteLine("  --devicedrivers : open a device drivers endpoint" + Environment.NewLine);

             }

        }

        private static void showHostname()
        {
            try
            {
                var hostName = Dns.GetHostName();

                // For example, a host named ws01 is sent as { "hostname":"WS01" } in one framed
                // write.
                var reply = "{ \"hostname\":\"" + hostName.ToUpper() + "\" }";

                BrowserConnection.WriteToBrowser(reply);

            }
            catch (Exception e)
            {
                // Any failure is reported as a JSON object with an exception field instead of a
                // hostname field.
                var reply = "{ \"exception\":\"" + e.Message + "\" }";

                BrowserConnection.WriteToBrowser(reply);

            }
        }

        /// <summary>
        /// Serialization uses the lower-case property names as JSON keys, for example serviceType
        /// and args.
        /// </summary>
        public static string SerializeMessage(Message message)
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(message);
        }

        public static string SerializeResponse(Response response)
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(response);
        }

        public static Message DeserializeMessage(string json)
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<Message>(json);
        }

        public static Response DeserializeResponse(string json)
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<Response>(json);
        }
    }
}
