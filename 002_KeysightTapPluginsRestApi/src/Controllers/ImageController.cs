using OpenTap;
using Keysight.Tap.Plugins.RestApi.TapManager;
using Microsoft.AspNetCore.Mvc;
using System.IO;
using Tap.Plugins.ObjectModel;

namespace Keysight.Tap.Plugins.RestApi.Controllers
{
    [Route("[controller]")]
    [ControllerType(RestType.Proxy)]
    public class ImageController : ControllerBase
    {
        private static readonly TraceSource RestLog = HelperMethods.CreateRestDebugSource(RestApiServer.StandardLogSourceName);

        /// <summary>
        /// Makes an image of a JSON image or of a test plan's package dependencies, with the
        /// default packages, and downloads its packages into the package cache
        /// </summary>
        /// <remarks>
        /// POST http://localhost:8080/image
        /// {"Packages":[{"Name":"MyPlugin","Version":"^1.0.0"}],"Repositories":["/path/to/repository"]}
        /// </remarks>
        /// <response code="200">The image's id</response>
        /// <response code="400">The image could not be made</response>
        [HttpPost]
        public IActionResult Create()
        {
            string body;
            using (var reader = new StreamReader(Request.Body))
            {
                body = reader.ReadToEnd();
            }

            try
            {
                var image = ImageFactory.GetImageFromString(body);
                image = Image.AddDefaultPackages(image);
                image = ImageFactory.AddRepos(image);
                image = ImageFactory.Download(image, ImageFactory.CacheDirectory);
                if (TapSessionManager.Instance.SessionImageTable.GetImage(image.Id) == null)
                {
                    TapSessionManager.Instance.SessionImageTable.AddImage(image);
                }
                Log.Debug(RestLog, $"POST /image - Image {image.Id} created");
                return Ok(image.Id);
            }
            catch (ImageCreationException e)
            {
                return BadRequest(e.Message);
            }
        }

        /// <summary>
        /// Lists the images
        /// </summary>
        /// <response code="200">OK</response>
        [HttpGet]
        public IActionResult Get()
        {
            DataObject images = new DArray();
            AdapterEngine.Reflect(ref images, TapSessionManager.Instance.SessionImageTable.GetImages());
            return Ok(images);
        }
    }
}
