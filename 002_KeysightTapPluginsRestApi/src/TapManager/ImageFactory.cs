/*
 * Builds, combines and downloads package images. Text arrives either as test plan XML, whose
 * Package.Dependencies element lists the packages, or as image JSON, which is reflected back into
 * an Image. The merging and repository helpers assemble the repository list from the enabled
 * package manager settings plus a local PackageCache folder next to the OpenTAP assembly. Download
 * runs a package download action into a cache folder and returns a new image holding the highest
 * downloaded version of each package. Package actions run one at a time through a single lock, and
 * files are read or written as image JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml.Linq;
using OpenTap;
using OpenTap.Package;
using Tap.Plugins.ObjectModel;
using Tap.Plugins.ObjectModel.Serializers;

namespace Keysight.Tap.Plugins.RestApi.TapManager
{
    /// <summary>
    /// Adds no members to Image; only the distinct type sets it apart from a plain image.
    /// </summary>
    [Serializable]
    internal class DefaultImage : Image
    {
        public DefaultImage(Image image) : base(image)
        {
        }

        public DefaultImage(List<string> repositories, List<PackageSpecifier> packages) : base(repositories, packages)
        {
        }
    }

    /// <summary>
    /// Like DefaultImage, this subclass adds nothing beyond its own type.
    /// </summary>
    [Serializable]
    internal class DefaultImageClone : Image
    {
        public DefaultImageClone(Image image) : base(image)
        {
        }

        public DefaultImageClone(List<string> repositories, List<PackageSpecifier> packages) : base(repositories, packages)
        {
        }
    }

    public static class ImageFactory
    {
        public static readonly string CacheDirectory = Path.Combine(Path.GetDirectoryName(typeof(PluginManager).Assembly.Location), "PackageCache");

        public static Image GetImageFromString(string value)
        {
            // XML is checked first, so text that passes both checks is treated as a test plan; XML
            // input gets no repositories.
            if (Helpers.IsXml(value))
            {
                return new Image(new List<string>(), GetPackagesFromXml(value));
            }

            if (Helpers.IsJson(value))
            {
                return GetImageFromJson((DObject)new JsonSerializer().Deserialize(value));
            }
            
            throw new ImageCreationException("Request body could not be parsed as JSON or XML");
        }

        private static List<PackageSpecifier> GetPackagesFromXml(string value)
        {
            var xDependencies = new List<PackageSpecifier>();
            using (var sr = new StringReader(value))
            {
                // Dependencies are read from the root element's Package.Dependencies child, and
                // each child element of it becomes one specifier.
                var xDeps = XDocument
                    .Load(sr, LoadOptions.SetLineInfo)
                    .Document
                    .Elements()
                    .FirstOrDefault()
                    .Element(XName.Get("Package.Dependencies"));
                if (xDeps == null)
                    throw new ImageCreationException("Test plan does not contain dependencies."
                                                     + " Please save the test plan in a newer version of TAP (Minimum TAP version 8.6)");
                
                foreach (var dep in xDeps.Elements())
                {
                    xDependencies.Add(ParseXmlDependencyElement(dep));
                }
            }

            return xDependencies;
        }

        private static PackageSpecifier ParseXmlDependencyElement(XElement xDependency)
        {
            string name = "";
            // These are the defaults when attributes are absent: an empty name, and version 1.0.0
            // with AnyPrerelease matching. Attributes other than Name and Version are ignored.
            var versionSpecifier = new VersionSpecifier(1, 0, 0, "", "", VersionMatchBehavior.AnyPrerelease);
            foreach (XAttribute attribute in xDependency.Attributes())
            {
                switch (attribute.Name.ToString())
                {
                    case "Name":
                        name = attribute.Value;
                        break;
                    case "Version":
                        versionSpecifier = VersionSpecifier.Parse(attribute.Value);
                        break;
                }
            }
            return new PackageSpecifier(name, versionSpecifier);
        }
        

        internal static Image GetImageFromJson(DObject value)
        {
            var image = new Image(new List<string>(), new List<PackageSpecifier>());
            AdapterEngine.ReflectBack(value, ref image);
            return image;
        }


        public static Image MergeImages(List<Image> images)
        {
            // Repositories are de-duplicated but packages are not, so a package listed in two
            // images appears twice in the result.
            var repositories = images.SelectMany(s => s.Repositories).Distinct().ToList();
            var packages = images.SelectMany(p => p.Packages).ToList();
            return new Image(repositories, packages);
        }

        public static List<string> GetRepositories()
        {
            var repositories = new List<string>();
            repositories.AddRange(PackageManagerSettings.Current.Repositories.Where(r => r.IsEnabled).Select(o => o.Url));
            // The local cache folder is appended last, after all enabled configured repositories.
            repositories.Add(CacheDirectory);
            return repositories;
        }

        public static Image AddRepos(List<Image> list)
        {
            return AddRepos(MergeImages(list));
        }

        public static Image AddRepos(Image inputImage)
        {
            // Distinct keeps the first occurrence, so configured repositories come first and any
            // image repository repeated among them is dropped.
            return new Image(GetRepositories().Concat(inputImage.Repositories).Distinct().ToList(), inputImage.Packages.ToList());
        }

        public static Image Download( Image image, string  cacheDirectory,bool dryRun = false)
        {
            // Creates the target folder if it is absent and does nothing if it already exists.
            Directory.CreateDirectory(cacheDirectory);
            try
            {
                // Dependencies are fetched too, and the OS of the first listed package is used for
                // the whole download.
                PackageDownloadAction downloadAction = new PackageDownloadAction
                    { InstallDependencies = true, Target = cacheDirectory, PackageReferences = image.Packages.ToArray() , DryRun = dryRun, Repository = image.Repositories.ToArray(), OS = image.Packages.FirstOrDefault().OS};
                
                // The action reports failure with any non-zero result.
                if (ExecutePackageAction(downloadAction) != 0)
                    throw new ImageCreationException("Could not download packages");

                return Image.CreateImageFromPackages(downloadAction.DownloadedPackages, image.Repositories.ToList());
            }
            catch (Exception e)
            {
                // Every failure, including the one thrown just above, is rewrapped as an
                // ImageCreationException carrying only the message text.
                throw new ImageCreationException(e.Message);
            }
        }

        /// <summary>
        /// A single process-wide lock, so only one package action runs at a time across all
        /// threads.
        /// </summary>
        private static readonly object lockingPackageActionLock = new object();
        internal static int ExecutePackageAction(LockingPackageAction packageAction)
        {
            int res = 0;
            lock (lockingPackageActionLock)
            {
                res = packageAction.Execute(System.Threading.CancellationToken.None);
            }

            return res;
        }

        internal static Image ReadImageFromFile(string jsonImage)
        {
            return GetImageFromString(File.ReadAllText(jsonImage));
        }

        internal static void WriteImageToFile(Image inputImage, string jsonFilePath)
        {
            File.WriteAllText(jsonFilePath, GetClearTextFromImage(inputImage));
        }

        internal static string GetClearTextFromImage(Image inputImage)
        {
            DataObject dataObject = new DObject();
            AdapterEngine.Reflect(ref dataObject, inputImage);

            var serializer = new JsonSerializer();
            return serializer.Serialize(dataObject);
        }
    }
}
