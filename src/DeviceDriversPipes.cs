/*
 * Serves one pair of named pipes for a device-driver client on a background thread that never
 * stops. The thread creates both pipe servers, waits for the client and announces the link through
 * the connected callback. It then forwards each line read to the owner until the client
 * disconnects, and starts over. WriteJson sends a line on the write pipe and drops it while no
 * client is connected.
 */
using BridaDor;
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;

namespace BridaDor
{
    internal class DeviceDriversPipes
    {
        private string name;
        private DDPipeConnection owner;
        private int maxClientCount;
        private Action<DeviceDriversPipes> connected;
        private NamedPipeServerStream pipeReadServer=null;
        private NamedPipeServerStream pipeWriteServer = null;
        private StreamReader pipeReader;
        private StreamWriter pipeWriter;
        private Boolean running = false;

        public DeviceDriversPipes(string name, DDPipeConnection owner, int maxClientCount, Action<DeviceDriversPipes> connected)
        {
            this.name = name;
            this.owner = owner;
            this.maxClientCount = maxClientCount;
            this.connected = connected;
        }

        public void Connect() {
            new Thread(ConnectionThread) { IsBackground = true }.Start();
        }

      private void ConnectionThread() {
            while (true) {
                // Init blocks until a client connects. ReadJson returns at end of stream, after
                // which the old pipes are closed and new ones are created.
                Init();
                ReadJson();
            }
        }

        private void Init() {
            running = false;
            if (pipeReader != null) {
                try {
                    pipeReader.Close();
                    pipeReader.Dispose();
                    pipeReadServer.Close();
                    pipeReadServer.Dispose();
                } catch (InvalidOperationException) {
                }
            }
            // Locking on this instance keeps WriteJson from using the writer while it is being
            // closed.
            lock (this) {
                if (pipeWriter!= null) {
                    try {
                        pipeWriter.Close();
                        pipeWriter.Dispose();
                        pipeWriteServer.Close();
                        pipeWriteServer.Dispose();
                    } catch (InvalidOperationException) {
                    } catch (IOException) {
                    }
                }
            }
            // Pipe names depend only on the environment, so the Launcher and Agent instances share
            // names. maxClientCount allows up to that many server instances for each name.
            pipeReadServer = new NamedPipeServerStream("devicedrivers-"+owner.environment+"-DtoB", PipeDirection.InOut, maxClientCount);
            pipeWriteServer = new NamedPipeServerStream("devicedrivers-" + owner.environment + "-BtoD", PipeDirection.InOut, maxClientCount);
            Program.Debug(name + "/" + owner.environment + ": waiting pipes");
            // The client must open the DtoB pipe before the BtoD pipe, because the two waits run
            // in that order.
            pipeReadServer.WaitForConnection();
            pipeReader = new StreamReader(pipeReadServer);
            pipeWriteServer.WaitForConnection();
            pipeWriter = new StreamWriter(pipeWriteServer);
            pipeWriter.AutoFlush = true;
            Program.Debug(name + "/" + owner.environment + ": pipes connected");
            running = true;
            connected.Invoke(this);
        }

        private void ReadJson() {
            String json;
            while ((json = pipeReader.ReadLine()) != null) {
                owner.HandleJsonFromDeviceDrivers(json);
            }
        }

        public void WriteJson(String json) {
            lock (this) {
                if (!running) {
                     return;
                }
                try {
                    pipeWriter.WriteLine(json);
                } catch (IOException) {
                }
            }
        }
    }
}
