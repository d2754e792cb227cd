/*
 * Base for links between the browser side and device-driver processes; subclasses open the link
 * with Connect, then forward browser messages through WriteMessageToDeviceDrivers.
 */
using System;

namespace BridaDor
{
    internal abstract class AbstractDeviceDriversConnection
    {
        protected BrowserConnection browserConnection;
        protected string uuid = Guid.NewGuid().ToString();

        protected AbstractDeviceDriversConnection(BrowserConnection browserConnection)
        {
            this.browserConnection = browserConnection;
        }

        public abstract void Connect(string environment);
        public abstract void WriteMessageToDeviceDrivers(Message message);
    }
}
