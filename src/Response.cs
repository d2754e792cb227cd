/*
 * JSON reply sent to the browser, naming a service type and a callback action, with string
 * arguments and a uuid. The three-argument constructor wraps its one argument in a one-element
 * list.
 */
using System.Collections.Generic;

namespace BridaDor
{
    class Response
    {
        public string serviceType { get; set; }
        public string callbackAction { get; set; }
        public IList<string> args { get; set; }
        public string uuid { get; set; }

        public Response()
        {
        }

        public Response(string serviceType, string callbackAction, string arg)
        {
            this.serviceType = serviceType;
            this.callbackAction = callbackAction;
            args = new string[] { arg };

        }

    }
}
