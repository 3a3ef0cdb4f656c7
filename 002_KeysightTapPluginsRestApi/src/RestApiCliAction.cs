/*
 * Copies the options given to the restapi command onto the shared RestApiServer instance and then
 * starts it. Execute returns 0 once Start returns, -15 when the session directory does not exist,
 * and -1 when anything throws; the exception message is printed to the console. HandlePortRange
 * turns the session-ports text into the server's start and end ports. Options left empty or
 * unparsable keep whatever the server already holds.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using OpenTap;
using OpenTap.Cli;

namespace Keysight.Tap.Plugins.RestApi
{
    [Display("restapi", "Start REST-API Server", Order: -10000)]
    public class RestApiCliAction : ICliAction
    {
        [CommandLineArgument("address", Description = "Address for REST-API to listen on. Default is all available", ShortName = "a")]
        public string Address { get; set; } = "http://*";

        [CommandLineArgument("port", Description = "Port for REST-API to listen on. Default is 20116", ShortName = "p")]
        public string Port { get; set; } = "";

        [CommandLineArgument("session", Description = "Single session TAP REST-API.", ShortName = "s")]
        public bool SessionMode { get; set; }

        [CommandLineArgument("quiet", Description = "Only show error and warning messages.", ShortName = "q")]
        public bool Quiet { get; set; }

        [CommandLineArgument("clean", Description = "Cleans temporary folder used by the REST-API Proxy on startup.")]
        public bool Clean { get; set; }

        [CommandLineArgument("log", Description = "Set destination of log files from Proxy and Sessions.")]
        public string LogDestination { get; set; }

        [CommandLineArgument("session-ports", Description = "Sets the port range used by spawned sessions. Format is <min>-<max>. Default is '7000-9000'")]
        public string PortRange { get; set; } = "";

        [CommandLineArgument("password", Description = "Set a password required to remotely shut down the REST API proxy")]
        public string Password { get; set; }

        [CommandLineArgument("image-id", Visible =false)]
        public string ImageID { get; set; }

        [CommandLineArgument("session-directory", Description = "Sets the directory to put started REST-API session installations. Defaults to %temp%")]
        public string SessionDirectory { get; set; }

        [CommandLineArgument("register")]
        public string Register { get; set; }

        private static TraceSource log = OpenTap.Log.CreateSource("REST-API");
        
        /// <summary>
        /// Settings are applied one by one before Start, so an early return or exception leaves the
        /// earlier settings already written to the singleton.
        /// </summary>
        public int Execute(CancellationToken cancellationToken)
        {
            try
            {
                var api = RestApiServer.Instance;

                RestApiServer.ImageID = ImageID;

                // Exactly one of Quiet and Verbose is set to true here; the other is left as the
                // server had it.
                if (Quiet) { api.Quiet = true; }
                else { api.Verbose = true; }

                api.Clean = Clean;
                // Register is passed on only in session mode and is ignored otherwise.
                if (SessionMode)
                {
                    api.HostType = RestType.Session;                    
                    api.Register = Register;
                }

                api.LogPath = LogDestination;

                // An empty or whitespace range leaves the server's session port range unchanged.
                if (!string.IsNullOrWhiteSpace(PortRange))
                {
                    HandlePortRange(PortRange, api);
                }
                
                api.Password = Password;

                api.Address = Address;
                // A port that does not parse, such as "abc", is skipped with no error, and the
                // server keeps its own port.
                if (!string.IsNullOrWhiteSpace(Port) && int.TryParse(Port, out int port))
                {
                    api.Port = port;                    
                }

                // Null means the option was not given; any other value must name an existing
                // directory.
                if (SessionDirectory != null)
                {
                    if(Directory.Exists(SessionDirectory) == false)
                    {
                        log.Info("Directory does not exist: " + SessionDirectory);
                        return -15;
                    }

                    api.SessionDirectory = SessionDirectory;
                }

                api.Start();

                return 0;
            }
            catch(Exception e)
            {
                // Parse errors from HandlePortRange end up here: for example "7000" prints "Can't
                // parse port-range." and the command returns -1.
                Console.WriteLine(e.Message);
                return -1;
            }
        }

        /// <summary>
        /// Splits on '-' and needs exactly two parts: "7000-9000" sets start 7000 and end 9000.
        /// "-5-10" gives three parts and throws. Each bound is stored as soon as it parses, so
        /// "7000-x" sets the start port to 7000 before it throws on the end port.
        /// </summary>
        private void HandlePortRange(string portRange, RestApiServer api)
        {
            var points = portRange.Split('-');
            if(points.Length != 2)
            {
                throw new ArgumentException("Can't parse port-range.");
            }

            if(int.TryParse(points[0], out int portMin))
            {
                api.SessionStartPort = portMin;
            }
            else
            {
                throw new ArgumentException("Can't parse start port.");
            }

            if (int.TryParse(points[1], out int portMax))
            {
                api.SessionEndPort = portMax;
            }
            else
            {
                throw new ArgumentException("Can't parse end port.");
            }
        }
    }
}
