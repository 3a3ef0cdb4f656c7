/*
 * Presents every browsable, concrete component settings type as one object, keyed first by
 * settings group and then by each settings class's display name. Edits from a client are written
 * back into those settings and saved. Groups whose settings carry a profile flag also report the
 * current profile folder and the list of sibling profile folders. ReflectChanges first creates,
 * switches and deletes profile folders from the Profile and Profiles keys, and only then fetches
 * the current settings instances that receive the values. A settings class that fails to reflect
 * is left out of the output, and one that fails to write back gets an error on its entry; neither
 * stops the rest.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using OpenTap;

namespace Tap.Plugins.ObjectModel.Adapters
{
    [DisplayAttribute("Settings", "All of the settings in the application. This is the same object that is displayed in the 'Settings' docking panel in TAP", Order: -4)]
    internal class SettingsAdapter : TapObjectAdapter
    {
        private static readonly OpenTap.TraceSource RestLog = OpenTap.Log.CreateSource(Helpers.StandardLogSourceName);
        /// <summary>
        /// Types are ordered by display full name before GetCurrent, so groups and their members
        /// appear in that order. Types with no current instance are dropped.
        /// </summary>
        public override void Reflect(ref DataObject value, object obj, Stack<AdapterAction> actions)
        {
            var componentSettings = ((SettingsWrapper)obj).SettingsTypes;
            var settingsGroups = componentSettings
                .Where(type => type.IsBrowsable() && !type.IsAbstract)
                .OrderBy(type => type.GetDisplayAttribute().GetFullName())
                .ToArray()
                .Select(ComponentSettings.GetCurrent)
                .Where(c => c != null)
                .ToList()
                .GroupBy(s => s.GroupName);

            var settingsValue = value as DObject;
            foreach (var group in settingsGroups)
            {
                DObject groupDObject = ReflectGroup(actions, group);
                settingsValue.Add(new DProperty(group.Key, groupDObject));
            }
        }

        /// <summary>
        /// Each member is stored under its display name. One that throws while reflecting is logged
        /// and skipped, so the group just lacks that entry. Profile data is attached once, on the
        /// first member whose class is marked with a profile.
        /// </summary>
        private DObject ReflectGroup(Stack<AdapterAction> actions, IGrouping<string, ComponentSettings> group)
        {
            DObject groupDObject = new DObject();

            bool foundGroupWithProfile = false;
            foreach (var compSet in group)
            {
                ComponentSettings settings = ComponentSettings.GetCurrent(compSet.GetType());
                DataObject data = new DObject();
                try
                {
                    AdapterEngine.Reflect(ref data, settings, actions);
                }
                catch (Exception e)
                {
                    Log.Debug(RestLog, $"Could not serialize '{settings.GetType().FullName}' due to '{e.GetType().FullName}'");
                    continue;
                }

                groupDObject.Add(GetComponentSettingName(settings), data);

                if (!foundGroupWithProfile && HasProfile(settings))
                {
                    foundGroupWithProfile = true;
                    AttachProfile(group.Key, groupDObject);
                }
            }

            return groupDObject;
        }

        private static bool HasProfile(ComponentSettings compSet)
        {
            // True when any SettingsGroup attribute on the class has Profile set.
            return compSet.GetType().GetCustomAttributes<SettingsGroupAttribute>().Any(p => p.Profile);
        }

        private string GetComponentSettingName(ComponentSettings componentSetting)
        {
            return TypeData.FromType(componentSetting.GetType()).GetDisplayAttribute().Name;
        }

        private static void AttachProfile(string key, DObject keyObject)
        {
            // Profile is the last folder name of the group's current settings directory. Trailing
            // separators are removed first so Path.GetFileName does not return an empty string.
            string groupName = Path.GetFileName(ComponentSettings.GetSettingsDirectory(key, true).TrimEnd('\\', '/'));

            keyObject["Profile"] = new DValue(groupName);

            try
            {
                var profiles = Directory.EnumerateDirectories(ComponentSettings.GetSettingsDirectory(key, false))
                    .Select(d => Path.GetFileName(d.TrimEnd('\\', '/'))).ToList();
                keyObject["Profiles"] = new DArray(profiles.Select(x => new DValue(x)));
            }
            catch (DirectoryNotFoundException)
            {
                // If the directory to list does not exist, EnsureSettingsDirectoryExists is called
                // and the listing is retried, so Profiles holds whatever folders exist after that
                // call.
                ComponentSettings.EnsureSettingsDirectoryExists(key);
                var profiles = Directory.EnumerateDirectories(ComponentSettings.GetSettingsDirectory(key, false))
                    .Select(d => Path.GetFileName(d.TrimEnd('\\', '/'))).ToList();
                keyObject["Profiles"] = new DArray(profiles.Select(x => new DValue(x)));
            }
        }

        /// <summary>
        /// The base gets exactly one trailing separator, so a sibling whose name starts with the
        /// same text is not taken as inside. Example: base /s/Grp becomes /s/Grp/, so /s/GrpX/a
        /// fails, and /s/Grp/../Other resolves to /s/Other and fails too.
        /// </summary>
        private static bool IsInsideDirectory(string baseDir, string path)
        {
            string fullBase = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(fullBase, StringComparison.Ordinal);
        }

        /// <summary>
        /// Syncs a group's profile folders with the Profiles list in keyObject, picks the active
        /// profile, deletes the folders no longer listed, and writes the resulting Profile and
        /// Profiles back into keyObject. Returns true when the active profile directory changed.
        /// </summary>
        private bool HandleProfile(DObject keyObject, string groupName)
        {
            bool profileChanged = false;

            ComponentSettings.EnsureSettingsDirectoryExists(groupName);
            string currentProfile = ComponentSettings.GetSettingsDirectory(groupName);
            // The separator style of the parent step follows the current path. The profiles are
            // the sibling folders of the current profile, keyed by folder name.
            bool rootProfiles = currentProfile.Contains("\\");

            Dictionary<string, string> profilesPathMap;

            // Get current existing profiles
            if (rootProfiles)
            {
                profilesPathMap = Directory.EnumerateDirectories(Path.Combine(currentProfile, ("..\\"))).ToDictionary(d =>
                    Path.GetFileName(d.TrimEnd('\\', '/')));
            }
            else
            {
                profilesPathMap = Directory.EnumerateDirectories(Path.Combine(currentProfile, ("../"))).ToDictionary(d =>
                    Path.GetFileName(d.TrimEnd('\\', '/')));
            }

            // Delete of profiles
            Dictionary<string, string> dirsToDelete = new Dictionary<string, string>();
            // Example: existing folders are A and B, and the request lists Profiles [A, C]. A is
            // matched and dropped from the map, C is created under the group folder, and B, left
            // over, is queued for deletion. Without a Profiles key nothing is created or deleted.
            if (keyObject.ContainsKey("Profiles") && keyObject["Profiles"] is DArray profiles)
            {
                foreach (var item in profiles)
                {
                    var relativeDirName = ((DValue)item).Value.ToString();
                    if (profilesPathMap.ContainsKey(relativeDirName))
                    {
                        profilesPathMap.Remove(relativeDirName);
                    }
                    else
                    {
                        string groupDir = Path.Combine(ComponentSettings.SettingsDirectoryRoot, groupName);
                        string newDir = Path.Combine(groupDir, relativeDirName);
                        // Names that resolve outside the group folder, such as ones with a parent
                        // step, are skipped instead of created.
                        if (!IsInsideDirectory(groupDir, newDir))
                        {
                            Log.Debug(RestLog, $"Ignoring profile '{relativeDirName}' in group '{groupName}' as it is outside the group folder");
                            continue;
                        }
                        Directory.CreateDirectory(newDir);
                    }
                }

                foreach (var relativeDirName in profilesPathMap)
                {
                    dirsToDelete[relativeDirName.Key] = relativeDirName.Value;
                }

                // Repeated names are collapsed so the reply lists each profile once.
                profiles = new DArray(profiles.OfType<DValue>().Select(s => s.Value).Distinct().Select(p => new DValue(p)));
                keyObject["Profiles"] = profiles;
            }

            if (rootProfiles)
            {
                // The map is rebuilt from disk without the folders queued for deletion, so it now
                // holds only kept and newly created profiles.
                profilesPathMap = Directory.EnumerateDirectories(Path.Combine(currentProfile, ("..\\"))).Where(s => dirsToDelete.ContainsValue(s) == false).ToDictionary(d =>
                    Path.GetFileName(d.TrimEnd('\\', '/')));
            }
            else
            {
                profilesPathMap = Directory.EnumerateDirectories(Path.Combine(currentProfile, ("../"))).Where(s => dirsToDelete.ContainsValue(s) == false).ToDictionary(d =>
                    Path.GetFileName(d.TrimEnd('\\', '/')));
            }

            // New profile
            string newProfile = null;
            // With no Profile key, the current profile stays if it survived; otherwise the first
            // remaining folder is taken.
            if (!keyObject.ContainsKey("Profile"))
            {
                // The map's paths pass through the parent folder, so full paths are compared.
                if(!profilesPathMap.Values.Any(p => Path.GetFullPath(p) == Path.GetFullPath(currentProfile)))
                {
                    newProfile = profilesPathMap.FirstOrDefault().Key;
                }
                else
                {
                    newProfile = Path.GetFileName(currentProfile);
                }
            }
            else if (keyObject["Profile"] is DValue profile)
            {
                // A requested name that is not among the remaining folders falls back to the first
                // remaining one.
                var selectedProfile = profile.Value.ToString();
                if (!profilesPathMap.Keys.Contains(selectedProfile))
                    newProfile = profilesPathMap.Keys.FirstOrDefault(); // fallback - user should not be able to input empty profiles.
                else
                    newProfile = selectedProfile;
            }

            // When no folder remains, the name Default is used.
            if (newProfile == null)
            {
                newProfile = "Default";
            }

            string newProfileDir = Path.Combine(ComponentSettings.SettingsDirectoryRoot, groupName, newProfile);
            // The switch happens only when the target directory differs from the current one. It
            // runs before deletion, so the group already points at its new profile when the
            // unlisted folders are removed.
            if (ComponentSettings.GetSettingsDirectory(groupName) != newProfileDir)
            {
                ComponentSettings.SetSettingsProfile(groupName, newProfileDir);
                ComponentSettings.EnsureSettingsDirectoryExists( groupName);
                Log.Debug(RestLog, $"Switched profile to '{newProfile}' in group '{groupName}'");
                profileChanged = true;
            }

            // Delete last 
            foreach (var profile in dirsToDelete)
            {
                Log.Debug(RestLog, $"Deleting profile '{profile.Key}' in group '{groupName}'");
                // Deletion is recursive, so everything inside each unlisted profile folder goes
                // with it.
                Directory.Delete(profile.Value, true);
            }

            // The reply gets Profile and Profiles read back from disk, not the requested values.
            AttachProfile(groupName, keyObject);
            return profileChanged;
        }

        /// <summary>
        /// A body that is not an object is rejected. Profiles are handled before GetCurrent is
        /// called, so the instances that receive the values are fetched after any profile switch.
        /// </summary>
        public override DataObject ReflectChanges(DataObject changes, ref object obj, Stack<AdapterAction> actions)
        {
            if (!(changes is DObject keyValueSettings))
                throw new InvalidOperationException("Returned settings structure is not a json object");

            var componentSettings = ((SettingsWrapper)obj).SettingsTypes;
            var componentSettingTypes = componentSettings
                .Where(type => type.IsBrowsable() && !type.IsAbstract)
                .OrderBy(type => type.GetDisplayAttribute().GetFullName())
                .ToArray();

            HandleGroupProfiles(keyValueSettings, componentSettingTypes);

            var settingsGroups = componentSettingTypes
                .Select(ComponentSettings.GetCurrent)
                .Where(c => c != null)
                .ToList()
                .GroupBy(s => s.GroupName);

            var groupedSettings = settingsGroups.ToList();

            foreach (var group in groupedSettings)
            {
                // For a group in the request, each member named in it is written back and saved.
                // Each member not named gets its current values added, so the reply covers the
                // whole group.
                if (keyValueSettings.ContainsKey(group.Key))
                {
                    var groupObject = keyValueSettings[group.Key] as DObject;
                    for (var i = 0; i < group.Count(); i++)
                    {
                        var compSet = group.ElementAt(i);

                        if (groupObject.ContainsKey(GetComponentSettingName(compSet)))
                        {
                            try
                            {
                                AdapterEngine.ReflectBack(groupObject[GetComponentSettingName(compSet)], ref compSet, actions);
                                compSet.Save();
                            }
                            catch (Exception e)
                            {
                                // A failure leaves this member unsaved, says so in the reply and
                                // keeps going with the rest of the group.
                                Log.Debug(RestLog, $"Could not serialize '{compSet.GetType().FullName}' due to '{e.GetType().FullName}'");
                                (groupObject[GetComponentSettingName(compSet)] as DObject)?.AddError(e.Message);
                                continue;
                            }
                        }
                        else
                        {
                            // Members absent from the request are reflected into the reply. One
                            // that fails to reflect is logged and left out.
                            DataObject data = new DObject();
                            try
                            {
                                AdapterEngine.Reflect(ref data, compSet, actions);
                            }
                            catch (Exception e)
                            {
                                Log.Debug(RestLog, $"Could not serialize '{compSet.GetType().FullName}' due to '{e.GetType().FullName}'");
                                continue;
                            }
                            groupObject[GetComponentSettingName(compSet)] = data;
                        }
                    }
                    keyValueSettings[group.Key] = groupObject;
                }
                else
                {
                    // Groups absent from the request are added in full, including profile data, as
                    // Reflect would produce them.
                    DObject groupDObject = ReflectGroup(actions, group);
                    keyValueSettings.Add(new DProperty(group.Key, groupDObject));
                }
            }

            return changes;
        }

        /// <summary>
        /// Collects the distinct group names of types whose SettingsGroup attribute has Profile
        /// set. HandleProfile runs only for those groups the request carries as an object.
        /// </summary>
        private void HandleGroupProfiles(DObject settingsChanged, Type[] settingsTypes)
        {
            // switch profile for any potentially updated group
            foreach (var groupName in settingsTypes.Where(p => p.GetCustomAttribute<SettingsGroupAttribute>() is { } attr && attr.Profile).Select(s => s.GetCustomAttribute<SettingsGroupAttribute>()?.GroupName).Distinct().ToList())
            {
                if (settingsChanged.ContainsKey(groupName))
                {
                    if (settingsChanged[groupName] is DObject obj)
                    {
                        HandleProfile(obj, groupName);
                    }
                }
            }
        }
    }
    /// <summary>
    /// Carries the list of settings types the adapter presents; the adapter filters it for
    /// browsable, concrete types on each call.
    /// </summary>
    public class SettingsWrapper
    {
        public List<Type> SettingsTypes { get; set; }

        public SettingsWrapper(List<Type> settings)
        {
            SettingsTypes = settings;
        }
    }
}
