/*
 * Exception that carries a list of TapError entries: either a single entry built from its own
 * message and object, or a copied list, in which case the base message is the default one.
 */
using System;
using System.Collections.Generic;

namespace Keysight.Tap.Plugins.RestApi.TapNode
{
    [Serializable]
    class TapException : Exception
    {
        public List<TapError> TapErrors = new List<TapError>();

        public TapException(String message, object obj) : base(message)
        {
            TapErrors.Add(new TapError(message, obj));
        }

        public TapException(List<TapError> tapErrors)
        {
            TapErrors.AddRange(tapErrors);
        }
    }
}
