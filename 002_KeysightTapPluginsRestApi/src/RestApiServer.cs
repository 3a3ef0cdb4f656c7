/*
 * Runs the REST API as a Kestrel web host, configured through properties on one lazily created
 * instance. Start checks the session port range and, for session hosts, starts a background
 * license check and may pick a free port. It then builds and starts the host, logs the bound
 * addresses, may register the session with another REST-API instance, and blocks until shutdown.
 * Errors from a busy or invalid address are logged, not rethrown. Afterwards the host is disposed
 * and the closing actions run in the order they were added. Setting LogPath picks a timestamped
 * log file name that avoids existing files and initializes session logging.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using TraceSource = OpenTap.TraceSource;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http.Features;
using OpenTap;

namespace Keysight.Tap.Plugins.RestApi
{
    public class RestApiServer
    {
        /// <summary>
        /// Assigned in the private constructor, so it stays null until Instance is first read.
        /// </summary>
        private static TraceSource RestLog;
        public static string StandardLogSourceName = "TAP REST-API";
        private static RestApiServer instance;
        /// <summary>
        /// Default session port range; the setters below limit each end to 1024–49151, and Start
        /// rejects an end below the start.
        /// </summary>
        private int sessionStartPort = 7000;
        private int sessionEndPort = 9000;
        private string address = "http://*";
        /// <summary>
        /// Besides being Port's default, this value tells Start that no port was chosen, and
        /// TryDetermineRegisterUrl uses it when a register address omits its port.
        /// </summary>
        private const int defaultPort = 20116;

        /// <summary>
        /// Run in Start's finally block, in the order AddClosingAction added them, after the host
        /// is disposed.
        /// </summary>
        private List<ClosingAction> ClosingActions = new List<ClosingAction>();

        private RestApiServer()
        {
            RestLog = HelperMethods.CreateRestDebugSource(StandardLogSourceName);
        }

        public static RestApiServer Instance
        {
            // Created on first access; the constructor is private, so every caller configures this
            // same object.
            get
            {
                if (instance == null)
                    instance = new RestApiServer();
                return instance;
            }
        }

        public int Port { get; set; } = defaultPort;

        public bool Quiet;

        public bool Verbose;

        public bool Clean { get; set; }

        public string SessionDirectory { get; internal set; } = Path.GetTempPath();

        private string logPath;

        public string LogPath
        {
            get => logPath;
            // Resolving the name must come before SessionLogs.Initialize, and the info line is
            // written only after logging points at the new file.
            set
            {
                logPath = RenameSessionLog(value);
                SessionLogs.Initialize(logPath);
                Log.Info(RestLog, $"Path to log file: {logPath}");
            }
        }

        /// <summary>
        /// Decides whether Start runs the license check and registration, and is the prefix of the
        /// session log file name.
        /// </summary>
        public RestType HostType;

        public int SessionStartPort
        {
            get { return sessionStartPort; }
            set
            {
                // Bounds are inclusive: 1024 and 49151 pass, while 80 or 50000 throw.
                if (value < 1024 || value > 49151)
                    throw new ArgumentException("Value must be between 1024 and 49151", "SessionStartPort");
                sessionStartPort = value;
            }
        }

        public int SessionEndPort
        {
            get { return sessionEndPort; }
            set
            {
                if (value < 1024 || value > 49151)
                    throw new ArgumentException("Value must be between 1024 and 49151", "SessionEndPort");
                sessionEndPort = value;
            }
        }

        internal Task LicenseTask { get; private set; }

        public string Address
        {
            get { return address; }
            set
            {
                if (value.Contains("http"))
                    address = value;
                else
                    address = "http://" + value;
            }
        }

        public string Password;

        public static string ImageID { get; internal set; }

        public string Register { get; internal set; }
        

        /// <summary>
        /// Blocks the calling thread until the web host shuts down.
        /// </summary>
        public void Start()
        {
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            // Equal start and end ports are allowed; only an end below the start is rejected.
            if (SessionEndPort < SessionStartPort)
                throw new InvalidOperationException(
                    "Session port range error. Start port must be less then End port");

            Stopwatch watch = Stopwatch.StartNew();
            if (HostType == RestType.Session)
            {
                // The license check runs in parallel with host startup, and a license failure ends
                // the whole process.
                StartLicenseCheck(watch);
                // if server type is session and register host provided 
                if (Register != null && Port == defaultPort)
                {
                    // Only when Port still holds the default; any other port the caller set is
                    // kept.
                    Port = HelperMethods.FindAvailablePort(2000, 10000);
                }
            }


            var host = new WebHostBuilder()
                .SuppressStatusMessages(true)
                .UseShutdownTimeout(TimeSpan.FromSeconds(5))
                .UseKestrel()
                .UseContentRoot(Directory.GetCurrentDirectory())
                .UseStartup<Startup>()
                .UseUrls($"{Address}:{Port}")
                .Build();

            try
            {
                // Unwrapping AggregateException lets the outer IOException and
                // InvalidOperationException handlers match the real startup error.
                try
                {
                    Log.Debug(RestLog, watch, "Built WebHost");
                    host.Start();
                    var addressFeature = host.ServerFeatures.Get<IServerAddressesFeature>();
                    if (addressFeature != null)
                    {
                        PrintAddresses(addressFeature);
                        // if session then post new session 
                        if (HostType == RestType.Session && Register != null)
                        {
                            // Port will be the last part of the first address
                            // addresses => http://localhost:5555
                            int port = int.Parse(addressFeature.Addresses.First().Split(':').Last());
                            try
                            {
                                // Wait wraps failures in AggregateException, which is why the
                                // message logged below prefers the inner exception. An invalid
                                // register argument ends up here and stops the host.
                                RegisterSession(Register, port, watch).Wait();
                            }
                            catch (Exception e)
                            {
                                Log.Error(RestLog, "Could not register the session: " + (e.InnerException ?? e).Message);
                                // Not awaited; control goes straight on to WaitForShutdown.
                                host.StopAsync();
                            }
                        }
                    }

                    host.WaitForShutdown();
                }
                catch (AggregateException e)
                {
                    // Should only be a single inner exception
                    throw e.InnerException;
                }
            }
            catch (IOException)
            {
                // Every IOException from startup is reported as the address being in use.
                var msg = $"Address {Address}:{Port} is already in use.";
                Log.Error(RestLog, msg);
            }
            catch (InvalidOperationException e)
            {
                Log.Error(RestLog, $"Address argument error ({Address})");
                if (e.Message.Contains("HTTPS"))
                {
                    Log.Error(RestLog, "TAP REST-API does not support HTTPS yet...");
                }
                else
                {
                    Log.Info(RestLog, "Try:" );
                    Log.Info(RestLog, "http://127.0.0.1" );
                }
            }
            finally
            {
                // Runs on every exit path, so closing actions also run when an unexpected
                // exception is about to propagate out of Start.
                host.Dispose();
                host = null;

                foreach (var action in ClosingActions)
                {
                    action.Execute();
                }

                Log.Debug(RestLog, "Closing down " + HostType);
                RestLog.Flush();
            }
        }

        private void PrintAddresses(IServerAddressesFeature addressesFeature)
        {
            var logString = HostType.ToString() + " listening on the following addresses: " +
                            String.Join(", ", addressesFeature.Addresses);

            Log.Info(RestLog, logString);
            // In verbose mode the console already shows the log, so the line is printed only when
            // Verbose is off.
            if (!Verbose) Console.WriteLine(logString);
        }

        /// <summary>
        /// A badly formed register argument throws out of this method, but a failed or rejected
        /// POST is only logged and the session keeps running.
        /// </summary>
        private async Task RegisterSession(string register, int port, Stopwatch watch)
        {
            if (!TryDetermineRegisterUrl(register, out var url))
            {
                throw new ArgumentException($"REST-API command line argument '--register' is not in a valid format. ({register})");
            }

            url += $"/{port}";

            using (HttpClient client = new HttpClient())
            {
                try
                {
                    var response = await client.SendAsync(new HttpRequestMessage(HttpMethod.Post, url));

                    if (!response.IsSuccessStatusCode)
                    {
                        Log.Error(RestLog, watch, $"REST-API Session could not register at {register}. (Resolved to {url})");
                    }
                    else
                    {
                        Log.Debug(RestLog, watch, $"REST-API Session registered at {register}.");
                    }
                }
                catch
                {
                    // Built from the Register property rather than the register parameter.
                    var msg = $"ERROR! REST-API was unable to register at {Register} ({url}), please verify the application is running";
                    if (Debugger.IsAttached)
                    {
                        Debugger.Log(5, "REST-API", msg + Environment.NewLine);
                    }
                    Log.Error(RestLog, msg);
                    RestLog.Flush();
                }
            }
        }

        internal bool TryDetermineRegisterUrl(string register, out string url)
        {
            try
            {
                var registerUri = register.StartsWith("http") ? new UriBuilder(register) : new UriBuilder($"http://{register}");

                // Example: "localhost" gets UriBuilder's default port 80, and "80" does not appear
                // in the text, so the port becomes 20116. "localhost:80" keeps 80.
                if (registerUri.Uri.IsDefaultPort)
                {
                    // Uri takes 80 as the default port for HTTP. If 80 was not given by the user, use the default port.
                    if (!register.Contains(registerUri.Port.ToString()))
                    {
                        registerUri.Port = defaultPort;
                    }
                }

                // Replaces any path the caller included.
                registerUri.Path = "session/register";

                // A scheme other than http, such as https, makes this return false with a null
                // url.
                var success = Uri.TryCreate(registerUri.ToString(), UriKind.Absolute, out var destination) &&
                              destination.Scheme == Uri.UriSchemeHttp;

                url = success ? destination.ToString() : null;
                return success;
            }
            catch (UriFormatException)
            {
                url = null;
                return false;
            }
        }

        private void StartLicenseCheck(Stopwatch watch)
        {
            // Runs on the thread pool; the task is kept in LicenseTask so other code can observe
            // it.
            LicenseTask = Task.Factory.StartNew(() =>
            {
                var licenseChecker = new LicenseChecker();
                try
                {
                    licenseChecker.Check();
                    Log.Debug(RestLog, watch, "Config valid");
                    
                }
                catch (LicenseException e)
                {
                    Log.Error(RestLog, e.Message ?? "");
                    // Exits the whole process with code 1, including a host that is already
                    // serving.
                    Environment.Exit(1);
                }
            });
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Only logs the exception; it does not handle or suppress it.
            if (e.ExceptionObject is Exception ex)
            {
                Log.Error(RestLog,"Unhandled exception occured!");
                Log.Debug(RestLog, ex);
            }
        }

        /// <summary>
        /// Actions only run if added before Start reaches its finally block.
        /// </summary>
        public void AddClosingAction(ClosingAction action)
        {
            ClosingActions.Add(action);
        }
        
        /// <summary>
        /// Combines the command line argument and the serve type to define the session log
        /// </summary>
        /// <param name="commandLineArgument">The arugment given with log-destination, may be null</param>
        /// <returns></returns>
        private string RenameSessionLog(string commandLineArgument)
        {
            string folderPath = "";
            if (commandLineArgument == null)
            {
                // A null argument puts logs under SessionLogs/REST-API, relative to the current
                // directory.
                folderPath = Path.GetFullPath("SessionLogs/REST-API");
            }
            else
            {
                // If argument is a full path to txt file return the argument as presedence
                if (Path.GetFullPath(commandLineArgument).EndsWith(".txt"))
                {
                    // A .txt path is returned as is, with no timestamp and no check for an
                    // existing file.
                    return Path.GetFullPath(commandLineArgument);
                }
    
                // Otherwise the argument must be a well-formed URI string or a full path that
                // starts with a root, with or without a drive letter. Anything else throws.
                if (Uri.IsWellFormedUriString(commandLineArgument, UriKind.RelativeOrAbsolute) ||
                    Regex.IsMatch(Path.GetFullPath(commandLineArgument) ?? "", @"^([A-Z|a-z]:)?(\\|/)"))
                {
                    folderPath = Path.GetFullPath(commandLineArgument);
                }
                else 
                {
                    throw new ArgumentException("Invalid command line argument 'log-destination'. Argument is not a full file path or directory: " + commandLineArgument);
                }
            }

            // Filename e.g. Session-2017-03-27-09-08.txt
            folderPath =  Path.Combine(folderPath, HostType + DateTime.UtcNow.ToString("yyyy-MM-dd-HH-mm"));

            int n = 1;
            // If base.txt and base(1).txt exist, the loop stops at n=2 and returns base(2).txt.
            if (File.Exists(folderPath + ".txt"))
            {
                string tempFile = $"{folderPath}({n})";
                while (File.Exists(tempFile + ".txt"))
                {
                    n++;
                    tempFile = $"{folderPath}({n})";
                }

                folderPath = tempFile;
            }

            folderPath += ".txt";

            return folderPath;
        }
    }
}
