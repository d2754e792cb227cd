/* Stand-in for the Java device-drivers launcher, a host program this project does not contain.
   Started by DDPipeConnection as javaw.exe; its last argument is the environment. It connects to
   the host's pipes devicedrivers-<env>-DtoB and -BtoD, and answers each JSON line read from BtoD
   with one Response line on DtoB that echoes the message (its action as callbackAction).
   It ends when BtoD closes. */
using System;
using System.IO;
using System.IO.Pipes;
using System.Web.Script.Serialization;

namespace BridaDor
{
    class DeviceDriversLauncher
    {
        static void Main(string[] args)
        {
            var environment = args[args.Length - 1];
            var pipeToBrowser = new NamedPipeClientStream(".", "devicedrivers-" + environment + "-DtoB", PipeDirection.InOut);
            pipeToBrowser.Connect(10000);
            var pipeFromBrowser = new NamedPipeClientStream(".", "devicedrivers-" + environment + "-BtoD", PipeDirection.InOut);
            pipeFromBrowser.Connect(10000);
            Console.Error.WriteLine("Device-drivers launcher stand-in started for " + environment);

            var writer = new StreamWriter(pipeToBrowser);
            writer.AutoFlush = true;
            var reader = new StreamReader(pipeFromBrowser);
            var serializer = new JavaScriptSerializer();
            String json;
            while ((json = reader.ReadLine()) != null)
            {
                var message = serializer.Deserialize<Message>(json);
                var response = new Response(message.serviceType, message.action, null);
                response.args = message.args;
                response.uuid = message.uuid;
                writer.WriteLine(serializer.Serialize(response));
            }
        }
    }
}
