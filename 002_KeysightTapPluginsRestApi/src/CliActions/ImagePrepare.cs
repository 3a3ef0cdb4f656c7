/*
 * Command-line action that reads an image file, downloads its packages into the target's package
 * cache and checks that every package is there. It logs the resolved packages and can write the
 * expanded image back over the input, to a separate output file, or both. ImageInstall calls
 * CreateExecute directly with Output set to a temporary file and uses only a zero result.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Keysight.Tap.Plugins.RestApi.TapManager;
using OpenTap;
using OpenTap.Cli;
using OpenTap.Package;
using Image = Keysight.Tap.Plugins.RestApi.TapManager.Image;

namespace Keysight.Tap.Plugins.RestApi.CliActions
{
    [Display("prepare", Description: "Prepares a JSON formatted OpenTAP image configuration to be installed by verifying and downloading packages. Optionally writes expanded image configuration to file if special syntax like \"^\" is used.", Group: "image")]
    public class ImagePrepare : LockingPackageAction
    {
        #region Settings
        
        [UnnamedCommandLineArgument("image")]
        public string JsonImage { get; set; }

        [CommandLineArgument("inplace", Description = "Replace file with expanded image configuration")]
        public bool Inplace { get; set; }

        [CommandLineArgument("output", Description = "File to output expanded image configuration into")]
        public string Output { get; set; }

        #endregion

        protected override int LockedExecute(CancellationToken cancellationToken)
        {
            // CreateExecute holds the whole logic so ImageInstall can reuse it without going
            // through LockedExecute.
            return CreateExecute(cancellationToken);
        }

        internal int CreateExecute(CancellationToken cancellationToken)
        {
            if (!File.Exists(JsonImage))
            {
                log.Error($"File does not exist at specified filepath: '{JsonImage}'");
                return -5;
            }

            // Create default package cache in case it does not exist
            var packageCachePath = HelperMethods.GetPackageCachePath(Target);

            var image = ImageFactory.ReadImageFromFile(JsonImage);
            // The expanded image from Download replaces the one read from file, so later checks
            // and writes see the resolved packages.
            image = ImageFactory.Download(image, packageCachePath, false);
            // Cancellation is checked only after the download returns.
            if (cancellationToken.IsCancellationRequested) return -5;

            var packagePathProvider = new DownloadedPackagesResolver(image.Packages.ToList(), packageCachePath);

            // Any package missing from the cache after download stops the action with a non-zero
            // code before anything is written.
            if (!packagePathProvider.AllAvailable)
            {
                log.Error("");
                return 13;
            }

            // Verify packages
            log.Info("Created image consists of:");
            foreach (var packageSpecifier in packagePathProvider.PackagePaths.Keys)
            {
                log.Info($"- {packageSpecifier.Name}, version {packageSpecifier.Version} ({packageSpecifier.Architecture}-{packageSpecifier.OS})");
            }

            if (Inplace)
            {
                ImageFactory.WriteImageToFile(image, JsonImage);
                log.Info($"Wrote image to input file {Path.GetFullPath(JsonImage)}");
            }
            // Inplace and Output are independent; with neither set the image is only checked and
            // logged.
            if (!string.IsNullOrWhiteSpace(Output))
            {
                ImageFactory.WriteImageToFile(image, Output);
                log.Info($"Wrote image to output file {Path.GetFullPath(Output)}");
            }
            return 0;
        }
    }
}
