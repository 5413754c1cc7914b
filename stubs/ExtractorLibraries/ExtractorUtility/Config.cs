// Replaces the maker's library ExtractorUtility (Autodesk.ExtractorUtility): settings of the client. Each is read from the
// environment variable EXTRACTOR_<Name> when it is set, else its default; timeouts are in seconds.
using System;
using System.Globalization;
using System.Linq;

namespace Autodesk.ExtractorUtility
{
    public enum EnvironmentCode
    {
        LocalFile,
        Development,
        Staging,
        Production,
    }

    public static class Config
    {
        public static int CreateInitialBubbleTimeout => GetInt(nameof(CreateInitialBubbleTimeout), 1800);
        public static int Export2DViewTimeout => GetInt(nameof(Export2DViewTimeout), 1800);
        public static int ExportSvfTimeout => GetInt(nameof(ExportSvfTimeout), 3600);
        public static int ExportToAimTimeout => GetInt(nameof(ExportToAimTimeout), 3600);
        public static int ExportViewportTimeout => GetInt(nameof(ExportViewportTimeout), 600);

        // Prefix of the pipe names (the main process sets it for its children), and how long IPCClient waits for the server.
        public static string IpcPipeScope => Get(nameof(IpcPipeScope)) ?? string.Empty;
        public static int IpcConnectTimeout => GetInt(nameof(IpcConnectTimeout), 30);

        public static bool AimDataToLocalJson => GetBool(nameof(AimDataToLocalJson), false);

        // Folder of IFC add-ins to load into the RCE; null = none (EXTRACTOR_IfcConfigPath).
        public static string GetIfcConfigPath()
        {
            return Get("IfcConfigPath");
        }

        // Revit Core Engine folder (EXTRACTOR_RCEPath), default "/opt/Autodesk/RevitCoreEngine <version>".
        public static string GetDynamoInstallationPath(string version)
        {
            return Get("RCEPath") ?? $"/opt/Autodesk/RevitCoreEngine {version}";
        }

        // True when the model's saved version is in the comma list EXTRACTOR_ExcludeCategoriesOnVersions (default "2023,2024").
        public static bool ShouldExcludeElementsForGivenCategoriesOn(string version)
        {
            if (string.IsNullOrWhiteSpace(version))
            {
                return false;
            }
            var versions = (Get("ExcludeCategoriesOnVersions") ?? "2023,2024").Split(',').Select(v => v.Trim());
            return versions.Any(v => v.Length > 0 && string.Equals(v, version.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        // OAuth server of an environment: EXTRACTOR_ForgeOAuthBaseUrl_<EnvironmentCode name>, default the public Autodesk
        // endpoints (LocalFile, which has no cloud, gets http://localhost).
        public static string ForgeOAuthBaseUrl(EnvironmentCode env)
        {
            var configured = Get("ForgeOAuthBaseUrl_" + env);
            if (configured != null)
            {
                return configured;
            }
            switch (env)
            {
                case EnvironmentCode.Production: return "https://developer.api.autodesk.com";
                case EnvironmentCode.Staging: return "https://developer-stg.api.autodesk.com";
                case EnvironmentCode.Development: return "https://developer-dev.api.autodesk.com";
                default: return "http://localhost";
            }
        }

        internal static string Get(string name)
        {
            var value = Environment.GetEnvironmentVariable("EXTRACTOR_" + name);
            return string.IsNullOrEmpty(value) ? null : value;
        }

        private static int GetInt(string name, int defaultValue)
        {
            return int.TryParse(Get(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : defaultValue;
        }

        private static bool GetBool(string name, bool defaultValue)
        {
            var value = Get(name);
            if (value == "1")
            {
                return true;
            }
            if (value == "0")
            {
                return false;
            }
            return bool.TryParse(value, out var result) ? result : defaultValue;
        }
    }

    public static class DebugConfig
    {
        // --debugclient: run without the main process's answers (no waiting for bubble.json or for the other clients).
        public static bool DebugClient { get; set; }
    }

    // The worker's cloud identity: EXTRACTOR_CredentialKey, EXTRACTOR_CredentialSecret, EXTRACTOR_CredentialSecretFallback,
    // EXTRACTOR_Environment (an EnvironmentCode name, default LocalFile).
    public static class WorkerEnvironment
    {
        public static string CredentialKey => Config.Get(nameof(CredentialKey));
        public static string CredentialSecret => Config.Get(nameof(CredentialSecret));
        public static string CredentialSecretFallback => Config.Get(nameof(CredentialSecretFallback));

        public static EnvironmentCode CurrentEnvironmentCode =>
            Enum.TryParse(Config.Get("Environment"), true, out EnvironmentCode code) ? code : EnvironmentCode.LocalFile;
    }
}
