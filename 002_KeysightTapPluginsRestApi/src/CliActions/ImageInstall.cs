/*
 * Command-line action that brings an installation in line with an image file. Unless skip-prepare
 * is set, it first runs ImagePrepare to download packages into the target's package cache and
 * write the expanded image to a temporary file, then reads that image and calls Modify. Modify
 * removes installed packages whose names the image lacks, then installs image packages that match
 * no installed one exactly, using the package cache as the only repository. Returns 0 on success
 * and -10 otherwise.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Keysight.Tap.Plugins.RestApi.TapManager;
using OpenTap;
using OpenTap.Cli;
using OpenTap.Package;

namespace Keysight.Tap.Plugins.RestApi.CliActions
{
    [Display("install", Description: "Installs a JSON formatted OpenTAP image configuration", Group: "image")]
    public class ImageInstall : IsolatedPackageAction
    {
        #region Settings

        [UnnamedCommandLineArgument("image")]
        public string JsonImage { get; set; }

        [CommandLineArgument("skip-prepare", Visible = false)]
        public bool SkipPrepare { get; set; }

        #endregion

        protected override int LockedExecute(CancellationToken cancellationToken)
        {
            if (!File.Exists(JsonImage))
                throw new ArgumentException($"File does not exist at specified filepath: '{JsonImage}'");
            // Prepare the image - downloading any missing packages
            var tempFile = Path.GetRandomFileName();
            var modified = false;
            try
            {
                if (SkipPrepare)
                {
                    // Skipping prepare reads the image unexpanded and downloads nothing before
                    // Modify.
                    var image = ImageFactory.ReadImageFromFile(JsonImage);
                    modified = Modify(image, Target, cancellationToken);
                }
                else
                {
                    var prepareAction = new ImagePrepare { JsonImage = JsonImage, Output = tempFile, Target = Target };
                    // A non-zero prepare result leaves modified false, so the method logs a
                    // failure and returns -10.
                    if (prepareAction.CreateExecute(cancellationToken) == 0)
                    {
                        var image = ImageFactory.ReadImageFromFile(tempFile);
                        modified = Modify(image, Target, cancellationToken);
                    }
                }
            }
            finally
            {
                // The temporary name comes from GetRandomFileName, a bare name in the current
                // directory; File.Delete does not throw for a missing file, so cleanup is harmless
                // when prepare was skipped or failed before writing it.
                File.Delete(tempFile);
            }

            if (modified)
            {
                log.Info($"Modified installation: {Target}");
                return 0;
            }
            log.Error($"Failed to modify installation: {Target}");
            return -10;
        }

        public bool Modify(Image image, string targetInstallation, CancellationToken cancellationToken, string packageCache = null)
        {
            // Create directory if it does not exist
            Directory.CreateDirectory(targetInstallation);

            // Uninstall packages which should be uninstalled
            if (!Uninstall(image, targetInstallation, cancellationToken)) return false;

            // Install packages which are need to be installed
            return Install(image, targetInstallation, cancellationToken, packageCache);
        }

        private bool Install(Image image, string targetInstallation, CancellationToken cancellationToken, string packageCache)
        {
            // Packages
            var installation = new Installation(targetInstallation);
            var packages = installation.GetPackages();
            // A package counts as installed only if name, version text, OS and architecture all
            // match, so an installed 1.0 of a package the image lists at 1.1 survives Uninstall
            // and is installed at 1.1 here.
            var packagesToInstall = image.Packages.Where(s => !packages.Any(p => p.Name == s.Name && p.Version.ToString() == s.Version.ToString() && p.OS == s.OS && p.Architecture == s.Architecture)).ToList();
            if (!packagesToInstall.Any()) return true;

            if (packageCache == null)
                packageCache = HelperMethods.GetPackageCachePath(targetInstallation);

            var installAction = new PackageInstallAction();
            installAction.PackageReferences = packagesToInstall.ToArray();
            // The cache filled by prepare is the only repository given, so packages are installed
            // from what was downloaded there.
            installAction.Repository = new[] { packageCache };
            installAction.Target = targetInstallation;

            return installAction.Execute(cancellationToken) == 0;
        }

        private bool Uninstall(Image image, string targetInstallation, CancellationToken cancellationToken)
        {
            var installation = new Installation(targetInstallation);
            var packages = installation.GetPackages();
            // Uninstall matches by name only, leaving version differences for Install.
            var packagesToUninstall = packages.Where(s => !image.Packages.Any(p => p.Name == s.Name));
            if (!packagesToUninstall.Any()) return true;

            var uninstallAction = new PackageUninstallAction
            {
                Packages = packagesToUninstall.Select(s => s.Name).ToArray(),
                Force = Force,
                Target = targetInstallation
            };
            return uninstallAction.Execute(cancellationToken) == 0;
        }
    }
}
