/*
 * Starts a device-driver process and links it to the browser through two pairs of named pipes, one
 * pair for the launcher and one for the agent. Connect checks the environment and builds both pipe
 * listeners. It then finds the bundled Java runtime and a single device-driver jar, and starts the
 * process with its output drained to standard error. Browser messages are stamped with this
 * connection's uuid and written to both pipe pairs. Lines read from either pair go straight back
 * to the browser.
 */
using BridaDor;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;

namespace BridaDor
{
    internal class DDPipeConnection : AbstractDeviceDriversConnection
    {
        private DeviceDriversPipes pipesToLauncher;
        private DeviceDriversPipes pipesToAgent;
        public String environment { get; set; }

        public DDPipeConnection(BrowserConnection browserConnection) : base(browserConnection) { }

        public void Init() {
            pipesToLauncher = new DeviceDriversPipes("Launcher", this, 100, Connected);
            pipesToAgent = new DeviceDriversPipes("Agent", this, 100, Connected);
        }

        /// <summary>
        /// Runs for a pipe pair each time a client finishes connecting to it, and announces this
        /// connection's uuid to that client.
        /// </summary>
        private void Connected(DeviceDriversPipes pipe) {
            var message = new Message(Program.MANAGEMENT, "pipeConnected", "");
            message.uuid = uuid;
            pipe.WriteJson(Program.SerializeMessage(message));
        }

        public override void WriteMessageToDeviceDrivers(Message message)
        {
            message.uuid = uuid;
            WriteJsonToDeviceDrivers(Program.SerializeMessage(message));
        }

        public void HandleJsonFromDeviceDrivers(string json) {
            browserConnection.WriteJsonToBrowser(json);
        }

        /// <summary>
        /// Each message goes to both pairs. A pair with no connected client skips it without error.
        /// </summary>
        protected void WriteJsonToDeviceDrivers(String json) {
            pipesToLauncher.WriteJson(json);
            pipesToAgent.WriteJson(json);
        }

        public override void Connect(string environment)
        {
            // A second Connect on the same instance must use the same environment, otherwise an
            // ArgumentException is thrown.
            if (this.environment != null && !this.environment.Equals(environment))
            {
                throw new ArgumentException("trying to start " + environment + " but already on " + this.environment);
            }
            this.environment = environment;
            Init();
            String exe;


            var thisExePath = Assembly.GetEntryAssembly().Location;

            DirectoryInfo machineFolder = Directory.GetParent(thisExePath);

            // The runtime is looked up relative to the folder holding the entry executable, in a
            // sibling CommonFiles folder.
            var javaPath = machineFolder + "\\..\\CommonFiles\\java\\bin\\javaw.exe";
            Program.Debug("Testing: "+javaPath);
            if (File.Exists(javaPath))
            {
                exe = javaPath;
            }
            else
            {
                browserConnection.WriteMessageToBrowser(new Response(Program.MANAGEMENT, "error", "Unable to find java"));
                return;
            }
            var deviceDriversJars = machineFolder.GetFiles("devicedrivers*.jar");
            // Finding no matching jar and finding several both count as failure, and each is
            // reported to the browser as an error response.
            if (deviceDriversJars.Length != 1)
            {
                browserConnection.WriteMessageToBrowser(new Response(Program.MANAGEMENT, "error", "Unable to find bootstrapper"));
                return;
            }
            Program.Debug("Using: "+javaPath+", "+deviceDriversJars[0]);
            var processInfo = new ProcessStartInfo();
            processInfo.FileName = exe;

            processInfo.Arguments = "-cp \"" + deviceDriversJars[0].FullName + "\"" +
                " -XX:MaxMetaspaceSize=64M -Xmx256m -XX:+UseG1GC" +
                " com.galravik.desk.MainApplicationWebExt " + environment;
            processInfo.WindowStyle = ProcessWindowStyle.Hidden;
            processInfo.UseShellExecute = false;
            processInfo.RedirectStandardError = true;
            processInfo.RedirectStandardOutput = true;

            // The pipe listener threads are started before the process, so the pipe servers are
            // being created while the child starts up.
            pipesToLauncher.Connect();
            pipesToAgent.Connect();
            var process = Process.Start(processInfo);
            // The child's output is redirected and copied to standard error, so it cannot mix with
            // the framed messages on this process's standard output.
            new Thread(new ProcessStreamConsumer(process.StandardOutput).Consume) { IsBackground = true }.Start();
            new Thread(new ProcessStreamConsumer(process.StandardError).Consume) { IsBackground = true }.Start();

        }

        class ProcessStreamConsumer
        {
            private StreamReader reader;
            public ProcessStreamConsumer(StreamReader reader)
            {
                this.reader = reader;
            }

            public void Consume()
            {
                char[] buffer = new char[1024];
                int chars;
                while ((chars = reader.Read(buffer, 0, buffer.Length)) > 0)
                {
                    Console.Error.Write(buffer, 0, chars);
                }
            }
        }
    }
}
