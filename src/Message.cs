/*
 * JSON request holding a service type, an action, string arguments and a connection uuid. The
 * three-argument constructor wraps its single argument in a one-element list.
 */
using System.Collections.Generic;

namespace BridaDor
{
    class Message
    {
        public string serviceType { get; set; }
        public string action { get; set; }
        public IList<string> args { get; set; }
        public string uuid { get; set; }

        public Message()
        {
        }

        public Message(string serviceType, string action, string arg)
        {
            this.serviceType = serviceType;
            this.action = action;
            args = new string[] { arg };

        }

    }
}
