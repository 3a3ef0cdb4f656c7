// Stand-in for the test engine's package layer, working on folders. A package file (*.TapPackage)
// is a zip holding Packages/<Name>/package.xml and the package's files; a repository is a folder
// of package files; an installation is a folder with Packages/<Name>/package.xml for each package
// installed in it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using OpenTap.Cli;

namespace OpenTap.Package
{
    public enum CpuArchitecture { Unspecified, AnyCPU, x86, x64, arm, arm64 }

    /// <summary> Compatible: the same major version, this version or later, no pre-release unless asked for. AnyPrerelease: the same, pre-releases too. Exact: only the version given. </summary>
    public enum VersionMatchBehavior { Compatible = 0, AnyPrerelease = 1, Exact = 2 }

    /// <summary> A version major.minor.patch[-prerelease][+build], ordered as semantic versions are. </summary>
    public class SemanticVersion : IComparable
    {
        static readonly Regex pattern = new Regex(@"^(\d+)(?:\.(\d+))?(?:\.(\d+))?(?:-([0-9A-Za-z.-]+))?(?:\+([0-9A-Za-z.-]+))?$");

        public int Major { get; }
        public int Minor { get; }
        public int Patch { get; }
        public string PreRelease { get; }
        public string BuildMetadata { get; }

        public SemanticVersion(int major, int minor, int patch, string preRelease, string buildMetadata)
        {
            Major = major;
            Minor = minor;
            Patch = patch;
            PreRelease = string.IsNullOrEmpty(preRelease) ? null : preRelease;
            BuildMetadata = string.IsNullOrEmpty(buildMetadata) ? null : buildMetadata;
        }

        public static SemanticVersion Parse(string text)
        {
            var m = pattern.Match(text?.Trim() ?? "");
            if (!m.Success) throw new FormatException($"'{text}' is not a version.");
            int part(int i) => m.Groups[i].Success ? int.Parse(m.Groups[i].Value) : 0;
            return new SemanticVersion(part(1), part(2), part(3), m.Groups[4].Value, m.Groups[5].Value);
        }

        public int CompareTo(object obj)
        {
            var other = (SemanticVersion)obj;
            int c = Major.CompareTo(other.Major);
            if (c == 0) c = Minor.CompareTo(other.Minor);
            if (c == 0) c = Patch.CompareTo(other.Patch);
            if (c != 0) return c;
            if (PreRelease == other.PreRelease) return 0;
            if (PreRelease == null) return 1;
            if (other.PreRelease == null) return -1;
            var a = PreRelease.Split('.');
            var b = other.PreRelease.Split('.');
            for (int i = 0; i < Math.Min(a.Length, b.Length); i++)
            {
                bool na = int.TryParse(a[i], out var ia), nb = int.TryParse(b[i], out var ib);
                c = na && nb ? ia.CompareTo(ib) : na ? -1 : nb ? 1 : string.CompareOrdinal(a[i], b[i]);
                if (c != 0) return c;
            }
            return a.Length.CompareTo(b.Length);
        }

        public override string ToString() =>
            $"{Major}.{Minor}.{Patch}" + (PreRelease != null ? "-" + PreRelease : "") + (BuildMetadata != null ? "+" + BuildMetadata : "");
    }

    /// <summary> Which versions of a package are wanted: "Any", "1.2.3" (exactly) or "^1.2.3" (compatible). </summary>
    public class VersionSpecifier
    {
        public SemanticVersion Version { get; }
        public VersionMatchBehavior MatchBehavior { get; }

        public VersionSpecifier(SemanticVersion version, VersionMatchBehavior matchBehavior)
        {
            Version = version;
            MatchBehavior = matchBehavior;
        }

        public VersionSpecifier(int major, int minor, int patch, string prerelease, string buildMetadata, VersionMatchBehavior matchBehavior)
            : this(new SemanticVersion(major, minor, patch, prerelease, buildMetadata), matchBehavior)
        {
        }

        public static VersionSpecifier Any { get; } = new VersionSpecifier(null, VersionMatchBehavior.AnyPrerelease);

        public static VersionSpecifier Parse(string text)
        {
            var t = (text ?? "").Trim();
            if (t.Length == 0 || t.Equals("Any", StringComparison.OrdinalIgnoreCase)) return Any;
            return t.StartsWith("^")
                ? new VersionSpecifier(SemanticVersion.Parse(t.Substring(1)), VersionMatchBehavior.Compatible)
                : new VersionSpecifier(SemanticVersion.Parse(t), VersionMatchBehavior.Exact);
        }

        public bool IsCompatible(SemanticVersion version)
        {
            if (Version == null) return true;
            if (MatchBehavior == VersionMatchBehavior.Exact) return Version.CompareTo(version) == 0;
            if (version.PreRelease != null && MatchBehavior != VersionMatchBehavior.AnyPrerelease && Version.PreRelease == null) return false;
            return version.Major == Version.Major && version.CompareTo(Version) >= 0;
        }

        public override string ToString() =>
            Version == null ? "Any" : MatchBehavior == VersionMatchBehavior.Exact ? Version.ToString() : "^" + Version;
    }

    /// <summary> A package wanted by name, versions, architecture and OS (a comma-separated list means any of them). </summary>
    public class PackageSpecifier
    {
        public string Name { get; }
        public VersionSpecifier Version { get; }
        public CpuArchitecture Architecture { get; }
        public string OS { get; }

        public PackageSpecifier() : this("", VersionSpecifier.Any) { }

        public PackageSpecifier(string name, VersionSpecifier version, CpuArchitecture architecture = CpuArchitecture.Unspecified, string os = null)
        {
            Name = name;
            Version = version ?? VersionSpecifier.Any;
            Architecture = architecture;
            OS = os;
        }

        public PackageSpecifier(PackageDef package, VersionMatchBehavior versionMatchBehavior)
            : this(package.Name, new VersionSpecifier(package.Version, versionMatchBehavior), package.Architecture, package.OS)
        {
        }

        /// <summary> Whether the package is one this specifier asks for. </summary>
        public bool IsMatch(PackageDef package) =>
            package.Name == Name && Version.IsCompatible(package.Version)
            && (string.IsNullOrEmpty(OS) || string.IsNullOrEmpty(package.OS) || OSes(package.OS).Intersect(OSes(OS), StringComparer.OrdinalIgnoreCase).Any())
            && (Architecture == CpuArchitecture.Unspecified || Architecture == CpuArchitecture.AnyCPU || package.Architecture == CpuArchitecture.AnyCPU || package.Architecture == Architecture);

        static IEnumerable<string> OSes(string list) => list.Split(',').Select(o => o.Trim());

        public override string ToString() => $"{Name} {Version}";
    }

    /// <summary> A package definition, read from a package.xml. </summary>
    public class PackageDef
    {
        public string Name { get; private set; }
        public SemanticVersion Version { get; private set; }
        public CpuArchitecture Architecture { get; private set; }
        public string OS { get; private set; }
        /// <summary> The package file, or the package.xml of an installed package. </summary>
        public string Location { get; internal set; }
        public List<PackageSpecifier> Dependencies { get; } = new List<PackageSpecifier>();
        /// <summary> The files of an installed package, relative to the installation. </summary>
        public List<string> Files { get; } = new List<string>();

        internal static PackageDef FromXml(XElement root, string location)
        {
            var def = new PackageDef
            {
                Name = (string)root.Attribute("Name"),
                Version = SemanticVersion.Parse((string)root.Attribute("Version") ?? "0.0.0"),
                Architecture = Enum.TryParse<CpuArchitecture>((string)root.Attribute("Architecture"), out var arch) ? arch : CpuArchitecture.AnyCPU,
                OS = (string)root.Attribute("OS"),
                Location = location
            };
            foreach (var dep in root.Element("Dependencies")?.Elements("Package") ?? Enumerable.Empty<XElement>())
                def.Dependencies.Add(new PackageSpecifier((string)dep.Attribute("Name"), VersionSpecifier.Parse((string)dep.Attribute("Version"))));
            foreach (var file in root.Element("Files")?.Elements("File") ?? Enumerable.Empty<XElement>())
                def.Files.Add((string)file.Attribute("Path"));
            return def;
        }

        /// <summary> Reads the definition inside a package file. </summary>
        internal static PackageDef FromPackageFile(string path)
        {
            using var zip = ZipFile.OpenRead(path);
            var entry = zip.Entries.FirstOrDefault(e => Regex.IsMatch(e.FullName.Replace('\\', '/'), @"^Packages/[^/]+/package\.xml$"))
                        ?? throw new InvalidDataException($"'{path}' holds no package definition.");
            using var stream = entry.Open();
            return FromXml(XDocument.Load(stream).Root, path);
        }
    }

    public static class ArchitectureHelper
    {
        public static CpuArchitecture GuessBaseArchitecture => RuntimeInformation.OSArchitecture switch
        {
            Architecture.X86 => CpuArchitecture.x86,
            Architecture.Arm => CpuArchitecture.arm,
            Architecture.Arm64 => CpuArchitecture.arm64,
            _ => CpuArchitecture.x64
        };
    }

    /// <summary> The packages installed in a folder. </summary>
    public class Installation
    {
        readonly string directory;

        public Installation(string directory) => this.directory = directory;

        public IEnumerable<PackageDef> GetPackages()
        {
            var packages = Path.Combine(directory, "Packages");
            if (!Directory.Exists(packages)) return new List<PackageDef>();
            return Directory.EnumerateDirectories(packages)
                .Select(d => Path.Combine(d, "package.xml"))
                .Where(File.Exists)
                .Select(f => PackageDef.FromXml(XDocument.Load(f).Root, f))
                .ToList();
        }
    }

    /// <summary> A folder of package files. </summary>
    public class FilePackageRepository
    {
        readonly string path;

        public FilePackageRepository(string path) => this.path = path;

        /// <summary> The packages that match, highest version first. </summary>
        public IEnumerable<PackageDef> GetPackages(PackageSpecifier package, CancellationToken cancellationToken)
        {
            if (!Directory.Exists(path)) return new List<PackageDef>();
            var found = new List<PackageDef>();
            foreach (var file in Directory.EnumerateFiles(path, "*.TapPackage"))
            {
                cancellationToken.ThrowIfCancellationRequested();
                PackageDef def;
                try { def = PackageDef.FromPackageFile(file); }
                catch (Exception e) when (e is InvalidDataException || e is IOException || e is System.Xml.XmlException || e is FormatException) { continue; }
                if (package.IsMatch(def)) found.Add(def);
            }
            return found.OrderByDescending(p => p.Version).ToList();
        }
    }

    public class RepositorySettingEntry
    {
        public bool IsEnabled { get; set; } = true;
        public string Url { get; set; }
    }

    [Display("Package Manager")]
    public class PackageManagerSettings : ComponentSettings<PackageManagerSettings>
    {
        public List<RepositorySettingEntry> Repositories { get; set; } = new List<RepositorySettingEntry>();
    }

    /// <summary> A package command on an installation (Target, by default the running one), one at a time per installation. </summary>
    public abstract class LockingPackageAction : ICliAction
    {
        static readonly ConcurrentDictionary<string, object> locks = new ConcurrentDictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        [CommandLineArgument("target", Description = "The installation to work on. Default is this one.", ShortName = "t")]
        public string Target { get; set; } = Path.GetDirectoryName(typeof(LockingPackageAction).Assembly.Location);

        protected TraceSource log = Log.CreateSource("Package");

        public int Execute(CancellationToken cancellationToken)
        {
            Directory.CreateDirectory(Target);
            // The lock is a plain object kept per full target path, so it only keeps out other
            // actions in this same process; the real package actions lock the installation through
            // a file, which also holds across processes.
            lock (locks.GetOrAdd(Path.GetFullPath(Target), _ => new object()))
                return LockedExecute(cancellationToken);
        }

        protected abstract int LockedExecute(CancellationToken cancellationToken);

        /// <summary> The highest version in the repositories that the specifier matches, or null. </summary>
        internal static PackageDef Resolve(PackageSpecifier package, IEnumerable<string> repositories, CancellationToken cancellationToken) =>
            repositories.Where(r => r != null).SelectMany(r => new FilePackageRepository(r).GetPackages(package, cancellationToken))
                .OrderByDescending(p => p.Version).FirstOrDefault();
    }

    public abstract class IsolatedPackageAction : LockingPackageAction
    {
        [CommandLineArgument("force", Description = "Go on even when other packages depend on those removed.", ShortName = "f")]
        public bool Force { get; set; }
    }

    /// <summary> Installs packages from package files in the repositories into Target, replacing installed versions. </summary>
    public class PackageInstallAction : LockingPackageAction
    {
        public PackageSpecifier[] PackageReferences { get; set; } = Array.Empty<PackageSpecifier>();
        public string[] Repository { get; set; } = Array.Empty<string>();

        protected override int LockedExecute(CancellationToken cancellationToken)
        {
            var packages = new List<PackageDef>();
            foreach (var reference in PackageReferences)
            {
                // Each repository entry is used only as a local folder of package files, so an
                // HTTP repository URL, which the real package manager can read, finds nothing here
                // and the install stops with exit code 1.
                var def = Resolve(reference, Repository, cancellationToken);
                if (def == null)
                {
                    log.Error("Package '{0}' version '{1}' was not found in {2}.", reference.Name, reference.Version, string.Join(", ", Repository));
                    return 1;
                }
                packages.Add(def);
            }
            foreach (var def in packages)
            {
                if (new Installation(Target).GetPackages().FirstOrDefault(p => p.Name == def.Name) is PackageDef installed)
                    PackageUninstallAction.Remove(installed, Target);
                Install(def.Location, Target);
                log.Info("Installed {0} version {1} in {2}", def.Name, def.Version, Target);
            }
            return 0;
        }

        static void Install(string packageFile, string target)
        {
            var root = Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var files = new List<string>();
            XElement definition = null;
            string definitionPath = null;
            using (var zip = ZipFile.OpenRead(packageFile))
            {
                foreach (var entry in zip.Entries.Where(e => e.Name.Length > 0))
                {
                    var name = entry.FullName.Replace('\\', '/');
                    var path = Path.GetFullPath(Path.Combine(root, name));
                    if (!path.StartsWith(root, StringComparison.Ordinal)) continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    entry.ExtractToFile(path, true);
                    if (Regex.IsMatch(name, @"^Packages/[^/]+/package\.xml$"))
                    {
                        definitionPath = path;
                        definition = XDocument.Load(path).Root;
                    }
                    else files.Add(name);
                }
            }
            // The installed definition lists the files, so that the package can be removed again.
            definition.Element("Files")?.Remove();
            definition.Add(new XElement("Files", files.Select(f => new XElement("File", new XAttribute("Path", f)))));
            definition.Save(definitionPath);
        }
    }

    /// <summary> Removes installed packages, with their files, from Target. </summary>
    public class PackageUninstallAction : LockingPackageAction
    {
        public string[] Packages { get; set; } = Array.Empty<string>();
        public bool Force { get; set; }

        protected override int LockedExecute(CancellationToken cancellationToken)
        {
            var installed = new Installation(Target).GetPackages().ToList();
            foreach (var name in Packages)
            {
                var def = installed.FirstOrDefault(p => p.Name == name);
                if (def == null)
                {
                    log.Error("Package '{0}' is not installed in {1}.", name, Target);
                    return 1;
                }
                var dependents = installed.Where(p => !Packages.Contains(p.Name) && p.Dependencies.Any(d => d.Name == name)).Select(p => p.Name).ToList();
                if (dependents.Any() && !Force)
                {
                    log.Error("Package '{0}' is needed by {1}.", name, string.Join(", ", dependents));
                    return 2;
                }
            }
            foreach (var name in Packages)
            {
                Remove(installed.First(p => p.Name == name), Target);
                log.Info("Uninstalled {0} from {1}", name, Target);
            }
            return 0;
        }

        internal static void Remove(PackageDef package, string target)
        {
            foreach (var file in package.Files)
            {
                var path = Path.Combine(target, file);
                if (File.Exists(path)) File.Delete(path);
            }
            Directory.Delete(Path.GetDirectoryName(package.Location), true);
        }
    }

    /// <summary> Copies package files, the highest matching version of each with its dependencies, from the repositories into Target. </summary>
    public class PackageDownloadAction : LockingPackageAction
    {
        public bool InstallDependencies { get; set; }
        public PackageSpecifier[] PackageReferences { get; set; } = Array.Empty<PackageSpecifier>();
        public bool DryRun { get; set; }
        public string[] Repository { get; set; } = Array.Empty<string>();
        public string OS { get; set; }
        public IEnumerable<PackageDef> DownloadedPackages { get; private set; } = new List<PackageDef>();

        protected override int LockedExecute(CancellationToken cancellationToken)
        {
            var resolved = new List<PackageDef>();
            var wanted = new Queue<PackageSpecifier>(PackageReferences);
            while (wanted.Count > 0)
            {
                var reference = wanted.Dequeue();
                if (resolved.Any(p => p.Name == reference.Name && reference.IsMatch(p))) continue;
                var os = string.IsNullOrEmpty(reference.OS) ? OS : reference.OS;
                var def = Resolve(new PackageSpecifier(reference.Name, reference.Version, reference.Architecture, os), Repository, cancellationToken);
                if (def == null)
                {
                    log.Error("Package '{0}' version '{1}' was not found in {2}.", reference.Name, reference.Version, string.Join(", ", Repository));
                    return 1;
                }
                resolved.Add(def);
                if (InstallDependencies)
                    foreach (var dependency in def.Dependencies) wanted.Enqueue(dependency);
            }
            if (!DryRun)
            {
                foreach (var def in resolved)
                {
                    var destination = Path.Combine(Target, $"{def.Name}.{def.Version}.TapPackage");
                    if (!string.Equals(Path.GetFullPath(destination), Path.GetFullPath(def.Location), StringComparison.Ordinal))
                        File.Copy(def.Location, destination, true);
                    def.Location = destination;
                    log.Info("Downloaded {0} version {1} to {2}", def.Name, def.Version, Target);
                }
            }
            DownloadedPackages = resolved;
            return 0;
        }
    }
}
