/*
 * Pairs an error message with an arbitrary related object; TapException keeps a list of these.
 */
using Newtonsoft.Json;
using System;

namespace Keysight.Tap.Plugins.RestApi.TapNode
{
    class TapError
    {

        public TapError(String message, object obj)
        {
            this.ErrorMessage = message;
            this.ErrorObject = obj;
        }

        public String ErrorMessage { get; set; }

        public Object ErrorObject { get; set; }


    }
}
