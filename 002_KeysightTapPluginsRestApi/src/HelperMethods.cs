using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Keysight.Tap.Plugins.RestApi.Adapters;
using Microsoft.AspNetCore.Http;
using OpenTap;
using Tap.Plugins.ObjectModel;

namespace Keysight.Tap.Plugins.RestApi
{
    public static class HelperMethods
    {
        public static TraceSource CreateRestDebugSource(string name)
        {
            return Log.CreateSource(name);
        }

        /// <summary>
        /// The package cache folder of an installation, created when missing.
        /// </summary>
        public static string GetPackageCachePath(string installationDirectory)
        {
            var path = Path.Combine(installationDirectory, "PackageCache");
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// The first port from minPort to maxPort that nothing listens on.
        /// </summary>
        public static int FindAvailablePort(int minPort, int maxPort)
        {
            for (int port = minPort; port <= maxPort; port++)
            {
                try
                {
                    var listener = new TcpListener(IPAddress.Loopback, port);
                    listener.Start();
                    listener.Stop();
                    return port;
                }
                catch (SocketException)
                {
                }
            }
            throw new InvalidOperationException($"No available port between {minPort} and {maxPort}.");
        }

        /// <summary>
        /// Reflects obj with the request's headers as root options.
        /// </summary>
        public static void Reflect(ref DataObject value, object obj, HttpContext httpContext)
        {
            var actions = new Stack<AdapterAction>();
            actions.Push(new AdapterAction(new HttpContextOptions(httpContext), httpContext, value));
            AdapterEngine.Reflect(ref value, obj, actions);
        }

        /// <summary>
        /// True when the request comes from this machine.
        /// </summary>
        public static bool IsLocal(this HttpRequest request)
        {
            var connection = request.HttpContext.Connection;
            if (connection.RemoteIpAddress == null)
                return true;
            return IPAddress.IsLoopback(connection.RemoteIpAddress) || connection.RemoteIpAddress.Equals(connection.LocalIpAddress);
        }
    }
}
