/*
 * Looks up each requested package in a package cache folder and splits the requests into those
 * found, each with the file location of its first match, and those not found. The constructor does
 * all the work, so the results are fixed once it returns; both collections start as null and are
 * created only when their first entry arrives.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using OpenTap.Package;

namespace Keysight.Tap.Plugins.RestApi.TapManager
{
    internal class DownloadedPackagesResolver
    {
        /// <summary>
        /// True only when nothing went missing; because MissingPackages stays null until the first
        /// miss, an empty request list also counts as all available.
        /// </summary>
        public bool AllAvailable => MissingPackages == null;
        
        public List<PackageSpecifier> MissingPackages { get; private set; }
        
        public Dictionary<PackageSpecifier, string> PackagePaths { get; private set; }

        public DownloadedPackagesResolver(List<PackageSpecifier> packages, string packageCache)
        {
            FilePackageRepository packageCacheRepo = new FilePackageRepository(packageCache);

            foreach (PackageSpecifier package in packages)
            {
                PackageDef p = packageCacheRepo.GetPackages(package, CancellationToken.None)
                    .FirstOrDefault();
                if (p == null)
                {
                    AddMissingPackages(package);
                    continue;
                }

                AddPackagePath(package, p.Location);
            }
        }

        private void AddPackagePath(PackageSpecifier package, string location)
        {
            if (PackagePaths == null)
            {
                PackagePaths = new Dictionary<PackageSpecifier, string>();
            }
            PackagePaths.Add(package, location);
        }

        private void AddMissingPackages(PackageSpecifier package)
        {
            if (MissingPackages == null)
            {
                MissingPackages = new List<PackageSpecifier>();
            }
            MissingPackages.Add(package);
        }
    }
}
