/*
 * Raised when an image cannot be made; POST /image answers 400.
 */
using System;

namespace Keysight.Tap.Plugins.RestApi.TapManager
{
    public class ImageCreationException : Exception
    {
        public ImageCreationException(string message) : base(message)
        {
        }
    }
}
