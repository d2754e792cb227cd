/*
 * Exchanges length-prefixed JSON over standard input and output. Start announces itself, then
 * reads frames until input ends and routes each decoded Message. A MANAGEMENT/startLauncher
 * message creates a pipe connection to the device drivers, and every later message is forwarded to
 * it. Replies come back through WriteJsonToBrowser.
 */
using BridaDor;
using System;
using System.IO;
using System.Text;

namespace BridaDor
{
    class BrowserConnection
    {
        private AbstractDeviceDriversConnection deviceDriverConnection=null;
        private static readonly object writeLock = new object();

        public BrowserConnection()
        {
        }

        public static string ReadFromBrowser()
        {
            var stdin = Console.OpenStandardInput();
             
            int length = 0;
            // A zero length prefix is skipped and the next prefix is read. A failed or ended read
            // of the prefix, or a negative length, ends reading by returning null.
            while (length == 0)
            {
                var lengthBytes = new byte[4];
                if (stdin.Read(lengthBytes, 0, 4) <= 0)
                {
                    return null;
                }
                // BitConverter uses the machine's native byte order, so on a little-endian machine
                // the bytes 07 00 00 00 give a 7-byte frame.
                length = BitConverter.ToInt32(lengthBytes, 0);
                Console.Error.WriteLine("Len="+length);
                if (length < 0)
                {
                    Console.Error.WriteLine("Invalid length: " + length);
                    return null;
                }
            }


            var buffer = new byte[length];
            int readSum = 0;
            int read;
            // A stream read may return fewer bytes than asked, so this loops until the frame is
            // complete or input ends. A short frame is still decoded and returned.
            while (readSum < length && (read = stdin.Read(buffer, readSum, length - readSum)) > 0)
            {
                readSum = readSum + read;
            }
            String json = Encoding.UTF8.GetString(buffer, 0, readSum);
            Program.Debug("Received : >" + json + "<");
            if (readSum != length)
            {
                Console.Error.WriteLine("Length mismatch: expected " + length + " received "+readSum);
            }
            return json;
        }

        public static void WriteToBrowser(string json)
        {
            Program.Debug("Sending: " + json);
            var bytes = Encoding.UTF8.GetBytes(json);

            int length = bytes.Length;
            var lengthBytes = BitConverter.GetBytes(length);

            var stdout = Console.OpenStandardOutput();
            // The lock keeps the prefix and body of one frame together when several threads, such
            // as the pipe readers, reply at the same time.
            lock (writeLock)
            {
                stdout.Write(lengthBytes, 0, lengthBytes.Length);
                stdout.Write(bytes, 0, bytes.Length);
                stdout.Flush();
            }
        }

        public void WriteMessageToBrowser(Response response)
        {
            WriteJsonToBrowser(Program.SerializeResponse(response));
        }

        public void WriteJsonToBrowser(string json)
        {
            WriteToBrowser(json);
        }

        protected void HandleBrowserMessage(Message message)
        {
            Program.Debug("Handling: " + message.serviceType + "/" + message.action);
            if (Program.MANAGEMENT.Equals(message.serviceType) && "startLauncher".Equals(message.action))
            {
                deviceDriverConnection = new DDPipeConnection(this);
                deviceDriverConnection.Connect(message.args[0]);
            } else
            {
                // Messages that arrive before any startLauncher have no connection and are
                // dropped.
                if (deviceDriverConnection != null)
                {
                    deviceDriverConnection.WriteMessageToDeviceDrivers(message);
                }
            }

        }

        public void Start()
        {
            Program.Debug("Starting");
            WriteMessageToBrowser(new Response(Program.MANAGEMENT,"flow","WebExtApp"));
            string json = null;
            while ((json=BrowserConnection.ReadFromBrowser()) != null)
            {
                HandleBrowserMessage(Program.DeserializeMessage(json));
            }
            
        }
    }
}
