/*
 * Maps a PackageSpecifier to a DObject of Name, Version, Architecture and OS strings, and builds a
 * new specifier back from such an object, filling absent fields with defaults. The host OS name
 * used as the OS default is computed once in the static constructor.
 */
using System;
using System.Collections.Generic;
using Tap.Plugins.ObjectModel;
using OpenTap.Package;

namespace Keysight.Tap.Plugins.RestApi.Adapters
{
    [TapObject(Group = "Generic", ObjectType = typeof(PackageSpecifier), Order =-1000)]
    public class PackageAdapter : TapObjectAdapter
    {
        private static readonly string HostOS;

        static PackageAdapter()
        {
            HostOS = "Windows";
            // Only MacOSX and Unix change the value; every other platform ID keeps "Windows".
            switch (Environment.OSVersion.Platform)
            {
                case PlatformID.MacOSX:
                    HostOS = "OSX";
                    break;
                case PlatformID.Unix:
                    HostOS = "Linux";
                    break;
            }
        }

        public override void Reflect(ref DataObject value, object obj, Stack<AdapterAction> actions)
        {
            if (value is DObject dObject)
            {
                if (obj is PackageSpecifier pkg)
                {
                    dObject["Name"] = new DValue(pkg.Name);
                    dObject["Version"] = new DValue(pkg.Version.ToString());
                    dObject["Architecture"] = new DValue(pkg.Architecture.ToString());
                    dObject["OS"] = new DValue(pkg.OS);
                }
            }
        }
        public override DataObject ReflectChanges(DataObject changes, ref object obj, Stack<AdapterAction> actions)
        {
            if (changes is DObject dObject && obj is PackageSpecifier)
            {
                var name = "";
                if (dObject.ContainsKey("Name") && dObject["Name"] is DValue dName)
                {
                    name = dName.Value.ToString();
                }
                else
                {
                    // Name is the one required field; a missing or non-value Name aborts the
                    // conversion.
                    throw new ArgumentNullException("Name of package is not specified");
                }

                var version = VersionSpecifier.Any;
                if (dObject.ContainsKey("Version") && dObject["Version"] is DValue dVersion)
                {
                    // Without a Version key the specifier keeps VersionSpecifier.Any.
                    version = VersionSpecifier.Parse(dVersion.Value.ToString());
                }

                var arch = ArchitectureHelper.GuessBaseArchitecture;
                if (dObject.ContainsKey("Architecture") && dObject["Architecture"] is DValue dArchitecture)
                {
                    // Enum.Parse here is case-sensitive and throws for any text that is not a
                    // CpuArchitecture name or number.
                    arch = (CpuArchitecture)Enum.Parse(typeof(CpuArchitecture), dArchitecture.Value.ToString());
                }

                var os = HostOS;
                if (dObject.ContainsKey("OS") && dObject["OS"] is DValue dOS)
                {
                    // A present OS whose value is null yields a null OS instead of the host
                    // default.
                    os = dOS.Value?.ToString();
                }
                
                // Example: {"Name":"MyPkg"} on Linux becomes MyPkg, any version, the guessed base
                // architecture and OS "Linux".
                obj = new PackageSpecifier(name, version, arch, os);
            }

            return changes;
        }
    }
}
