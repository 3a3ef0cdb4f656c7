/*
 * Converts an Image to and from the generic DObject tree. Reflect writes the repositories as plain
 * values, the packages as nested objects filled by AdapterEngine.Reflect, and the Id.
 * ReflectChanges reads repositories and packages back and replaces the caller's object with a new
 * Image. Neither method does anything unless its inputs have the expected types.
 */
using System.Collections.Generic;
using System.Linq;
using Keysight.Tap.Plugins.RestApi.TapManager;
using Tap.Plugins.ObjectModel;
using OpenTap.Package;

namespace Keysight.Tap.Plugins.RestApi.Adapters
{
    [TapObject(Group = "Generic", ObjectType = typeof(Image), Order =-1000)]
    public class ImageAdapter : TapObjectAdapter
    {
        public override void Reflect(ref DataObject value, object obj, Stack<AdapterAction> actions)
        {
            if (obj is Image image)
            {
                if (value is DObject dObject)
                {
                    var repositories = new DArray();
                    foreach (var repo in image.Repositories)
                    {
                        repositories.Add(new DValue(repo));
                    }

                    dObject["Repositories"] = repositories;
                    var packages = new DArray();
                    foreach (var pkg in image.Packages)
                    {
                        DataObject pkgValue = new DObject();
                        // Each package starts as an empty DObject that AdapterEngine.Reflect fills
                        // in, with the same actions stack passed through.
                        AdapterEngine.Reflect(ref pkgValue, pkg, actions);
                        packages.Add(pkgValue);
                    }

                    dObject["Packages"] = packages;
                    dObject["Id"] = new DValue(image.Id);
                }
            }
        }
        
        public override DataObject ReflectChanges(DataObject changes, ref object obj, Stack<AdapterAction> actions)
        {
            if (changes is DObject dObject && obj is Image)
            {
                var repositories = new List<string>();
                if (dObject.ContainsKey("Repositories") && dObject["Repositories"] is DArray dRepositories)
                {
                    // Each element is cast to DValue, so an array holding a nested object or array
                    // throws InvalidCastException.
                    repositories.AddRange(dRepositories.Select(s => ((DValue)s).Value.ToString()).ToList());
                }

                var packages = new List<PackageSpecifier>();
                if (dObject.ContainsKey("Packages") && dObject["Packages"] is DArray dPackages)
                {
                    for (var i = 0; i < dPackages.Count; i++)
                    {
                        var pkg = new PackageSpecifier();
                        // Each entry is read into a fresh PackageSpecifier passed by ref, so the
                        // reflected value comes back in pkg.
                        AdapterEngine.ReflectBack<PackageSpecifier>(dPackages[i], ref pkg, actions);
                        packages.Add(pkg);
                    }
                }
                // Missing or non-array keys give empty lists rather than an error, and the Id
                // written by Reflect is not read back here.
                obj = new Image(repositories, packages);
            }
            return changes;
        }
    }
}
