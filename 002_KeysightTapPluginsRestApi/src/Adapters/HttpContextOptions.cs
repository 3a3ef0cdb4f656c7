/*
 * Copies every header of an HTTP request into a string dictionary of options; a null context
 * leaves the dictionary empty.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Http;
using Tap.Plugins.ObjectModel;

namespace Keysight.Tap.Plugins.RestApi.Adapters
{
    public class HttpContextOptions : IRootOptionsAdapter
    {
        public string Name => "HttpContextAdapter";

        public Dictionary<string, string> Options => _options;

        private Dictionary<string, string> _options { get; set; } = new Dictionary<string, string>();

        public HttpContextOptions(HttpContext httpContext)
        {
            if (httpContext is null) return;
            foreach (var header in httpContext.Request.Headers)
            {
                // StringValues.ToString joins a header sent with several values into one
                // comma-separated string.
                _options.Add(header.Key, header.Value.ToString());
            }
        }
    }
}
