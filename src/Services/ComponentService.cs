/*
 * Builds the component list for a device model and marks each component with its install state on
 * this machine. RefreshInstalledList reads the Uninstall keys of both registry views on a worker
 * thread into a name-to-version map. GetComponents then yields a per-model copy of each catalogue
 * component, with its prerequisites checked and its Status derived from that map by GetStatus.
 * Call the refresh before enumerating, or every component reads NOTINSTALLED.
 */
using System;
using System.Collections.Async;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Newtonsoft.Json;
using Serilog;
using WebInstaller.Model;

namespace WebInstaller.Services
{
    /// <summary>
    /// Offers the components of a model's series, each checked against what this machine has
    /// installed: the Uninstall entries of the registry, by key name, with their DisplayVersion.
    /// </summary>
    public class ComponentService : IComponentService
    {
        const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        const string UninstallKey32 = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";

        /// <summary>
        /// Replaced as a whole at the end of each refresh, never edited in place. It starts empty.
        /// </summary>
        IDictionary<string, string> _installed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public Task RefreshInstalledList(CancellationToken ct)
        {
            return Task.Run(() =>
            {
                // Registry key names are case-insensitive.
                var installed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // The native view is read before WOW6432Node. A key name found in both keeps the
                // version from the 32-bit view, because that view is written second.
                foreach (var path in new[] { UninstallKey, UninstallKey32 })
                {
                    using (var uninstall = Registry.LocalMachine.OpenSubKey(path))
                    {
                        // A missing Uninstall key contributes no names instead of throwing.
                        foreach (var name in uninstall?.GetSubKeyNames() ?? new string[0])
                        {
                            // Cancellation throws before the map swap, so a cancelled refresh
                            // leaves the previous list in place.
                            ct.ThrowIfCancellationRequested();
                            using (var entry = uninstall.OpenSubKey(name))
                            {
                                // Entries without a string DisplayVersion are skipped, so they
                                // count as not installed.
                                if (entry?.GetValue("DisplayVersion") is string version)
                                {
                                    installed[name] = version;
                                }
                            }
                        }
                    }
                }
                Log.Debug("Found {Count} installed entries", installed.Count);
                _installed = installed;
            }, ct);
        }

        public IAsyncEnumerable<Component> GetComponents(DeviceModel model, CancellationToken ct)
        {
            return new AsyncEnumerable<Component>(async yield =>
            {
                foreach (var offered in model.Series.Components)
                {
                    // Cancellation is checked once per component, before its copy is made.
                    if (ct.IsCancellationRequested)
                    {
                        yield.Break();
                    }

                    // A copy, so that each device gets its own selection and status.
                    var component = JsonConvert.DeserializeObject<Component>(JsonConvert.SerializeObject(offered));
                    component.DeviceModel = model;
                    if (!string.IsNullOrEmpty(component.FullDriverName))
                    {
                        // Only runs for components that name a driver.
                        component.RetrieveType();
                    }
                    foreach (var prerequisite in component.Prerequisites)
                    {
                        // Each prerequisite's Result is recomputed on the copy, and its previous
                        // Result is passed in.
                        prerequisite.Result = Prerequisite.IsInstalled(prerequisite.Name, prerequisite.Result);
                    }
                    component.Status = GetStatus(component);
                    await yield.ReturnAsync(component);
                }
            });
        }

        InstallationStatus GetStatus(Component component)
        {
            string installedVersion;
            // A component with no RegKeyName, or with none found in the registry map, is
            // NOTINSTALLED. The lookup ignores case.
            if (string.IsNullOrEmpty(component.RegKeyName) || !_installed.TryGetValue(component.RegKeyName, out installedVersion))
            {
                return InstallationStatus.NOTINSTALLED;
            }
            // Wraps the installed version in a throwaway Component so CompareVersion can compare
            // the two. Zero gives INSTALLED, a positive result gives HIGHERVERSIONINSTALLED, and a
            // negative one gives UPGRADEABLE.
            int order = component.CompareVersion(new Component { Version = installedVersion });
            if (order == 0)
            {
                return InstallationStatus.INSTALLED;
            }
            return order > 0 ? InstallationStatus.HIGHERVERSIONINSTALLED : InstallationStatus.UPGRADEABLE;
        }
    }
}
