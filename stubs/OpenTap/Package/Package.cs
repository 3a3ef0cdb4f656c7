// Stand-in for the test engine's package layer, working on folders of package files.
using System;
using System.Collections.Generic;
using System.Threading;
using OpenTap.Cli;

namespace OpenTap.Package
{
    public enum CpuArchitecture { Unspecified, AnyCPU, x86, x64, arm, arm64 }

    public enum VersionMatchBehavior { Compatible = 0, AnyPrerelease = 1, Exact = 2 }

    public class SemanticVersion : IComparable
    {
        public int CompareTo(object obj) => throw new NotImplementedException();
    }

    public class VersionSpecifier
    {
        public VersionSpecifier(SemanticVersion version, VersionMatchBehavior matchBehavior) => throw new NotImplementedException();
        public VersionSpecifier(int major, int minor, int patch, string prerelease, string buildMetadata, VersionMatchBehavior matchBehavior) => throw new NotImplementedException();
        public static VersionSpecifier Parse(string text) => throw new NotImplementedException();
        public static VersionSpecifier Any => throw new NotImplementedException();
    }

    public class PackageSpecifier
    {
        public string Name { get; }
        public VersionSpecifier Version { get; }
        public CpuArchitecture Architecture { get; }
        public string OS { get; }
        public PackageSpecifier() { }
        public PackageSpecifier(string name, VersionSpecifier version, CpuArchitecture architecture = CpuArchitecture.Unspecified, string os = null) => throw new NotImplementedException();
        public PackageSpecifier(PackageDef package, VersionMatchBehavior versionMatchBehavior) => throw new NotImplementedException();
    }

    public class PackageDef
    {
        public string Name { get; }
        public SemanticVersion Version { get; }
        public CpuArchitecture Architecture { get; }
        public string OS { get; }
        public string Location { get; }
    }

    public static class ArchitectureHelper
    {
        public static CpuArchitecture GuessBaseArchitecture => throw new NotImplementedException();
    }

    public class Installation
    {
        public Installation(string directory) => throw new NotImplementedException();
        public IEnumerable<PackageDef> GetPackages() => throw new NotImplementedException();
    }

    public class FilePackageRepository
    {
        public FilePackageRepository(string path) => throw new NotImplementedException();
        public IEnumerable<PackageDef> GetPackages(PackageSpecifier package, CancellationToken cancellationToken) => throw new NotImplementedException();
    }

    public class RepositorySettingEntry
    {
        public bool IsEnabled { get; set; }
        public string Url { get; set; }
    }

    [Display("Package Manager")]
    public class PackageManagerSettings : ComponentSettings<PackageManagerSettings>
    {
        public List<RepositorySettingEntry> Repositories { get; set; } = new List<RepositorySettingEntry>();
    }

    public abstract class LockingPackageAction : ICliAction
    {
        [CommandLineArgument("target", Description = "The installation folder to work on.", ShortName = "t")]
        public string Target { get; set; }
        protected TraceSource log = Log.CreateSource("PackageAction");
        public int Execute(CancellationToken cancellationToken) => LockedExecute(cancellationToken);
        protected abstract int LockedExecute(CancellationToken cancellationToken);
    }

    public abstract class IsolatedPackageAction : LockingPackageAction
    {
        [CommandLineArgument("force", Description = "Go on despite conflicts.", ShortName = "f")]
        public bool Force { get; set; }
    }

    public class PackageInstallAction : LockingPackageAction
    {
        public PackageSpecifier[] PackageReferences { get; set; }
        public string[] Repository { get; set; }
        protected override int LockedExecute(CancellationToken cancellationToken) => throw new NotImplementedException();
    }

    public class PackageUninstallAction : LockingPackageAction
    {
        public string[] Packages { get; set; }
        public bool Force { get; set; }
        protected override int LockedExecute(CancellationToken cancellationToken) => throw new NotImplementedException();
    }

    public class PackageDownloadAction : LockingPackageAction
    {
        public bool InstallDependencies { get; set; }
        public PackageSpecifier[] PackageReferences { get; set; }
        public bool DryRun { get; set; }
        public string[] Repository { get; set; }
        public string OS { get; set; }
        public IEnumerable<PackageDef> DownloadedPackages { get; private set; }
        protected override int LockedExecute(CancellationToken cancellationToken) => throw new NotImplementedException();
    }
}
