/*
 * Describes the running application's name and version. Current first asks an installable static
 * fetcher, then falls back to the entry assembly's name and informational version, and finally to
 * a fixed name with "0.0.0".
 */
using System.Reflection;

namespace Shared.Utility.Version {
    public class ApplicationVersion {
        /// <summary>
        /// Static, so one fetcher set anywhere applies to every later call to Current.
        /// </summary>
        public static IAppVersionFetcher VersionFetcher { get; set; }

        public ApplicationVersion(string name, string version) {
            Name = name;
            Version = version;
        }

        public string Name { get; private set; }

        public string Version { get; private set; }

        public override string ToString() {
            return Name + " " + Version;
        }

        public static ApplicationVersion Current() {
            if (VersionFetcher != null) {
                return VersionFetcher.Version();
            }
            var assembly = Assembly.GetEntryAssembly();
            if (assembly == null) {
                // GetEntryAssembly can return null, for example under an unmanaged host, so a
                // fixed fallback is returned.
                return new ApplicationVersion("Evsatix SDP Service", "0.0.0");
            }
            // Name is the simple assembly name. Version is null when the informational attribute
            // is absent.
            return new ApplicationVersion(assembly.GetName().Name, assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion);
        }
    }
}
