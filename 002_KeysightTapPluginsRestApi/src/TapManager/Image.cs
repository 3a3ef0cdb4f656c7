/*
 * Describes a package image: a set of package specifiers plus the repositories to fetch them from,
 * with an identity derived from the packages alone. Each constructor sorts packages by name and
 * repositories alphabetically, then hashes the JSON form of the sorted package list with SHA-1
 * into Id. Images listing the same packages in any order, with any repositories, therefore get the
 * same Id. Static helpers build images from downloaded package definitions, keeping the highest
 * version per name, and top up an image with the default packages taken from the running
 * installation.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Security.Cryptography;
using System.Linq;
using System.Text;
using OpenTap;
using OpenTap.Package;
using Tap.Plugins.ObjectModel;
using Tap.Plugins.ObjectModel.Serializers;

namespace Keysight.Tap.Plugins.RestApi.TapManager
{
    [Serializable]
    public class Image
    {
        internal static readonly TraceSource RestLog = HelperMethods.CreateRestDebugSource(RestApiServer
            .StandardLogSourceName);

        internal static readonly string TapRootDirectory = Path.GetDirectoryName(typeof(PluginManager).Assembly.Location);

        /// <summary>
        /// Package names every image is expected to contain; AddDefaultPackages fills in any that
        /// are absent.
        /// </summary>
        private static List<string> DefaultPackages { get; } = new List<string>
        {
            "REST-API", "OpenTAP"
        };

        private List<PackageSpecifier> _packages { get; set; }
        /// <summary>
        /// Read-only view over the current list, which reflects the sorted order because OrderImage
        /// swaps in a new list during construction.
        /// </summary>
        public ReadOnlyCollection<PackageSpecifier> Packages => _packages.AsReadOnly();
        
        private List<string> _repositories { get; set; }
        public ReadOnlyCollection<string> Repositories => _repositories.AsReadOnly();

        public string Id { get; private set; }

        protected Image(Image image)
        {
            _repositories = image._repositories;
            _packages = image._packages;
            // Id is still null here, so GetId computes it afresh; its sort step replaces the
            // copied lists with new sorted ones, so the two images stop sharing list instances.
            Id = GetId();
        }
        
        
        /// <summary>
        /// An empty image, for reading images back from JSON.
        /// </summary>
        public Image() : this(new List<string>(), new List<PackageSpecifier>())
        {
        }

        public Image(List<string> repositories, List<PackageSpecifier> packages)
        {
            _packages = packages;
            _repositories = repositories;
            Id = GetId();
        }

        internal static Image AddDefaultPackages(Image image)
        {
            List<string> missingPlugins =
                DefaultPackages.Where(s => !image.Packages.Any(p => p.Name == s)).ToList();
            // Example: an image holding only OpenTAP leaves missingPlugins as [REST-API], which is
            // then looked up in the installation.
            if (missingPlugins.Count < 1)
                return image;
            
            string installationDir = Path.GetDirectoryName(typeof(PluginManager).Assembly.Location);
            var installedPlugins = new Installation(installationDir)
                .GetPackages()
                .Where(p => missingPlugins.Contains(p.Name))
                .ToList();

            // Raises if any default name is not found installed, naming the absent ones.
            if (installedPlugins.Count != missingPlugins.Count)
                throw new InvalidOperationException("Default packages was not specified or installed in the " +
                                                    "current installation. Missing " +
                                                    $"{string.Join(",", missingPlugins.Where(s => !installedPlugins.Any(p => p.Name == s)))}");
            
            return new Image(image.Repositories.ToList(),
                image.Packages.Concat(installedPlugins.Select(p => ConvertPlugin(p))).ToList());
        }

        private static PackageSpecifier ConvertPlugin(PackageDef plugin)
        {
            // Pins the installed version with Compatible matching and carries over its
            // architecture and OS.
            return new PackageSpecifier(plugin.Name, new VersionSpecifier(plugin.Version, VersionMatchBehavior.Compatible), plugin.Architecture,plugin.OS);
        }

        internal static Image CreateImageFromPackages(IEnumerable<PackageDef> downloadedPackages,
            List<string> repositories)
        {
            var highestVersionOfEachPackage = GetHighestVersionOfEachPackage(downloadedPackages);
            return new Image(repositories, highestVersionOfEachPackage.ToList());
        }

        internal static IEnumerable<PackageSpecifier> GetHighestVersionOfEachPackage(
            IEnumerable<PackageDef> downloadedPackages)
        {
            // Example: definitions A 1.0, A 1.2 and B 2.0 give specifiers A 1.2 and B 2.0, each
            // with Compatible matching.
            return downloadedPackages
                .GroupBy(s => s.Name)
                .Select(x => x.OrderByDescending(g => g.Version).FirstOrDefault())
                .Select(p => new PackageSpecifier(p, VersionMatchBehavior.Compatible));
        }

        private string GetId()
        {
            // GetId is only called from the constructors, where Id is still unset, so in practice
            // the hash is always computed.
            if (!string.IsNullOrEmpty(Id))
                return Id;
            
            OrderImage();
            DataObject dataObject = new DObject();
            AdapterEngine.Reflect(ref dataObject, this);

            var serializer = new JsonSerializer();
            var imageString = serializer.Serialize(((DObject)dataObject)["Packages"]);
            
            return GetHashString(imageString);
        }

        private static string GetHashString(string inputString)
        {
            // Each hash byte becomes two uppercase hex digits, so 10 gives "0A" and the 20-byte
            // SHA-1 yields a 40-character Id.
            var sb = new StringBuilder();
            foreach (byte b in GetHash(inputString))
                sb.Append(b.ToString("X2"));

            return sb.ToString();
        }
        
        private static byte[] GetHash(string inputString)
        {
            using (HashAlgorithm algorithm = SHA1.Create())
                return algorithm.ComputeHash(Encoding.UTF8.GetBytes(inputString));
        }

        private void OrderImage()
        {
            _packages = _packages.OrderBy(s => s.Name).ToList();
            _repositories = _repositories.OrderBy(s => s).ToList();
        }
    }
}
