using Keysight.Tap.Plugins.RestApi.Adapters;
using Keysight.Tap.Plugins.RestApi.TapManager;
using Keysight.Tap.Plugins.RestApi.TapNode;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using Microsoft.Net.Http.Headers;
using OpenTap;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Tap.Plugins.ObjectModel;
using Tap.Plugins.ObjectModel.Adapters;
using Tap.Plugins.ObjectModel.Serializers;

namespace Keysight.Tap.Plugins.RestApi.Controllers
{
    /// <summary>
    /// This is the controller for /settings calls
    /// </summary>
    [Route("[controller]")]
    [ControllerType(RestType.Session)]
    public class SettingsController : ControllerBase
    {
        private TapSession _tapSession;

        public SettingsController(ITapSession tapSession)
        {
            _tapSession = tapSession as TapSession;
        }

        /// <summary>
        /// Returns a list of the different Settings
        /// </summary>
        /// <remarks>
        /// GET http://localhost:8081/settings
        /// </remarks>
        /// <returns>A list of all the different Settings such as Editors,Log Listeners,Results Listers, and other</returns>
        [HttpGet]
        public IActionResult Get()
        {
            var settings = PluginManager.GetPlugins<IComponentSettings>().ToList();

            DataObject returnedSettings = new DObject();
            HelperMethods.Reflect(ref returnedSettings, new SettingsWrapper(settings), HttpContext);
            return Ok(returnedSettings);
        }
        /// <summary>
        /// Allows the user to modify any OpenTAP settings
        /// </summary>
        /// <remarks>
        /// POST http://localhost:8081/settings?autoReload=false
        /// {
        /// "Name": "Settings",
        /// "ID": "OpenTap_Settings",
        /// "data":
        ///    {
        ///        "Fields":
        ///        [
        ///            {
        ///                "Name": "EditorPath",
        ///                "Type":
        ///                {
        ///                    "Name": "string"
        ///                },
        ///                "Value": "TAP"
        ///            }
        ///        ]
        ///    }
        /// }
        /// </remarks>
        [HttpPost]
        public IActionResult Post([FromBody] DObject returnedSettings, [FromQuery]bool autoReload=true)
        {
            // The loaded plan is captured before any settings change so it can be reloaded
            // afterwards. With autoReload false the string stays empty and is never used.
            string loadedPlanXml = "";
            if (autoReload)
            {
                loadedPlanXml = _tapSession.GetLoadedPlanXml();
            }
            
            // Settings are read fresh from the plugin manager. ReflectBack then writes the request
            // values onto these instances.
            SettingsWrapper settings = new SettingsWrapper(PluginManager.GetPlugins<IComponentSettings>().ToList()); 
            // The action stack carries the HTTP options into ReflectBack. adapter.Options records
            // whether any property actually changed.
            var actions = new Stack<AdapterAction>();
            var adapter = new HttpContextOptions(HttpContext);
            actions.Push(new AdapterAction(adapter, HttpContext, returnedSettings));
            
            AdapterEngine.ReflectBack<SettingsWrapper>(returnedSettings, ref settings, actions);

            if (adapter.Options.ContainsKey(Utilities.PropertyChanged)) // check if any settings were changed
            {
                _tapSession.eventListener?.SettingsChanged(); // only inform editor if something changed.
            }

            if (autoReload) //Incase nothing changed, this is a fail-safe to ensure the loaded plan is reloaded a successful /settings POST.
            {
               _tapSession.TryLoadPlan(loadedPlanXml); //if the loaded plan was modifed by SettingsChanged() event before it could be reloaded by the editor we do not send a plan changed message.
            }
            return Ok(returnedSettings);
        }

        //POST http://localhost:8081/settings/upload 
        /// <summary>
        /// Upload a .TapSettings file to the plugin, .TapSettings files contain C#/OpenTAP Component Settings.
        /// E.g. Results listeners and DUT Instruments.
        /// The .Tapsettings file must have unique filename as this will also be the profile name
        /// Required because:
        /// Component Settings are normally saved in each computers %ProgramData% directory. This is not easily/accessably reachable for most users.
        /// This endpoint allows future extensions like an editor to upload and select different .TapSettings from a centralized location.
        /// Like a networkdrive.
        /// Both local files and network share files can easily be uploaded with curl:
        /// </summary>
        /// <remarks>
        ///     curl -F "tapSettingsFile=@./src/TestData/Profile3.TapSettings;type=application/octet-stream" http://localhost:8081/settings/upload
        ///
        /// Request Body example for 1 profile to upload
        /// -----------------------------a12345678910012
        /// Content-Disposition: form-data; name="tapSettingsFile"; filename="Profile1.TapSettings"
        /// Content-Type: application/octet-stream
        /// PACKAGE BINARY CONTENT
        /// -----------------------------a12345678910012--
        /// </remarks>
        /// <param name="tapSettingsFile">(Form-)Data formatted as "multipart/form-data" with one file. The Key used for the file value in the form/multipart must be "tapSettingsFile"</param>
        /// <response code="400">(Form-)Data is missing ContentType or filetype is not an OpenTap compatible ContentType</response>
        /// <response code="400">The name of the provided TapSettings file must be unique.</response>
        /// <response code="200">OK - New TapSettings profile uploaded</response>
        [HttpPost("upload")]
        [ProducesResponseType(201)] //Created
        [ProducesResponseType(400)] //FAILED Bad Request
        public IActionResult UploadTapSettings(List<IFormFile> tapSettingsFile)
        {
            // Exactly one file is accepted. Zero files or several files both give 400.
            if (tapSettingsFile == null || tapSettingsFile.Count != 1)
            {
                return BadRequest("The data should be formatted as multipart/form-data with one form file. The name of the form file (key) should be tapSettingsFile.");
            }
            
            var file = tapSettingsFile[0];
            // The profile name is the file name without its extension, e.g. "Profile1.TapSettings"
            // gives "Profile1". It also becomes the folder name.
            string profile = Path.GetFileNameWithoutExtension(file.FileName);
            //Specified: Form data is multipart/form-data with a .TapSettings file as form data content. A Form data with the name "tapSettingsFile" must be present
            if (string.IsNullOrEmpty(profile)){
                return BadRequest("The filename should be of form ProfileName.TapSettings. However the profile name is empty.");
            }
            
            // The upload is copied to a temporary file and later opened as a zip. Every return
            // inside the try, including the invalid-name 400, still reaches the delete in finally.
            var tmpOut = Path.GetTempFileName();
            using (FileStream outputStream = System.IO.File.Create(tmpOut))
            {
                file.CopyTo(outputStream);
            }

            
            try
            {
                // Profiles live under <settings root>/Bench/<profile>. That profile is selected
                // only after the import succeeds.
                string benchName = "Bench";
                string folderName = Path.Combine(ComponentSettings.SettingsDirectoryRoot, benchName, profile);
                // GetFullPath resolves ".." segments, so the next check compares against the
                // folder that would really be used.
                folderName = Path.GetFullPath(folderName);
                // A name such as ".." would lead out of the bench folder.
                if (Path.GetFileName(folderName) != profile)
                {
                    return BadRequest("The profile name [" + profile + "] is not a valid folder name.");
                }
                ImportBenchTo(tmpOut, folderName);

                ComponentSettings.SetSettingsProfile(benchName, profile);
                return Ok(profile);
            }
            catch (Exception e)
            {
                // Any import failure, whether from I/O or a bad zip, is reported as 400 with the
                // exception message.
                return BadRequest("Could not import the tap settings into profile [" + profile + "]. Details: " + e.Message);
            }
            finally
            {
                //Normally should clear up any freed up streams, but the IFormFile may be closed and will not support Dispose() 
                System.IO.File.Delete(tmpOut);
            }
        }

        /// <summary>
        /// Extracts a zip package into toDir and skips package metadata. Entries that resolve
        /// outside toDir are skipped without error.
        /// </summary>
        private void ImportBenchTo(string packageFileName, string toDir)
        {
            EnsureDirectory(toDir);
            // The trailing separator keeps a sibling folder such as "Profile1x" from passing the
            // StartsWith check for "Profile1".
            string rootDir = Path.GetFullPath(toDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

            using (var fs = System.IO.File.OpenRead(packageFileName))
            using (var zip = new ZipArchive(fs, ZipArchiveMode.Read))
            {
                foreach (var item in zip.Entries)
                {
                    // Content types, relationships and core-properties are packaging parts, not
                    // settings, so they are never extracted.
                    if (item.Name == "[Content_Types].xml") continue;
                    if (item.Name == ".rels") continue;
                    if (item.FullName.StartsWith("package/services/metadata/core-properties")) continue;
                    string filePath = Path.GetFullPath(Path.Combine(toDir, item.FullName));
                    if (!filePath.StartsWith(rootDir, StringComparison.OrdinalIgnoreCase)) continue;
                    // Directory entries have no name; their folders are made for the files in them.
                    if (item.Name == "") continue;
                    // EnsureDirectory takes a file path and creates that file's parent folder.
                    EnsureDirectory(filePath);
                    // File.Create truncates, so an existing file with the same path is
                    // overwritten.
                    using (var fw = System.IO.File.Create(filePath))
                    using (var stream = item.Open())
                    {
                        stream.CopyTo(fw);
                    }
                }
            }
        }

        /// <summary>
        /// Nothing is created when the path has no directory part, e.g. "a.txt".
        /// </summary>
        private static void EnsureDirectory(string filePath)
        {
            if (Directory.Exists(Path.GetDirectoryName(filePath)) == false && String.IsNullOrWhiteSpace(Path.GetDirectoryName(filePath)) == false)
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));
        }

        private static string GetBoundary(string contentType)
        {
            if (contentType == null)
            {
                throw new ArgumentNullException("contentType");
            }
            
            return HeaderUtilities.RemoveQuotes(new StringSegment(contentType.Split(' ').First(entry => entry.StartsWith("boundary=")).Substring("boundary=".Length))).ToString();
        }
    }

    /// <summary>
    /// For /settings Proxy calls
    /// </summary>
    [Route("settings")]
    [ControllerType(RestType.Proxy)]
    public class ProxySettingsController : SettingsController
    {
        /// <summary>
        /// The proxy has no injected session, so it builds its own TapSession from null arguments.
        /// </summary>
        public ProxySettingsController() : base(new TapSession(null,null))
        {
        }
    }

}
