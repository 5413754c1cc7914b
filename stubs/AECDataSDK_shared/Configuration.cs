// Stand-in for the AECDM shared component SDK (AECDataSDK_shared): exporting settings, region names, sign-in and logging.
using System;
using Autodesk.AECDMSharedComponent.UtilityData;
using Autodesk.ExtractorUtility;
using log4net;

namespace Autodesk.AECDMSharedComponentFactory
{
    public class AECDMExportingConfigs
    {
        public bool DumpExportingDataToLocalJson { get; set; }
        public string DumpPath { get; set; }
        public EnvironmentCode Environment { get; set; }
        public bool ExtractGeometry { get; set; }
        public bool ExtractGeometryIfc { get; set; }
        public string HubId { get; set; }
        public string ModelId { get; set; }
        public string PermissionContext { get; set; }
        public string ProjectId { get; set; }
        public string Region { get; set; }
        public string ServiceId { get; set; }
        public string UserId { get; set; }
        public string WorkflowName { get; set; }
    }

    public static class AECDMRegion
    {
        // Maps the region of the job's index.json to the service's region name; unknown or empty regions go to "US".
        public static string ToAECDMRegion(string region)
        {
            switch ((region ?? string.Empty).Trim().ToUpperInvariant().Replace("-", "").Replace("_", "").Replace(" ", ""))
            {
                case "EMEA":
                case "EU":
                case "EUROPE":
                    return "EMEA";
                case "AUS":
                case "AU":
                case "AUSTRALIA":
                case "APAC":
                    return "AUS";
                default:
                    return "US";
            }
        }
    }

    public class ForgeOAuth2TokenProviderOptions
    {
        private readonly string baseUrl;
        private readonly string clientId;
        private readonly string clientSecret;
        private readonly string clientSecretFallback;
        private readonly string scope;
        private readonly SharedComponentLogger logger;

        public ForgeOAuth2TokenProviderOptions(string baseUrl, string clientId, string clientSecret, string clientSecretFallback, string scope, SharedComponentLogger logger)
        {
            this.baseUrl = baseUrl;
            this.clientId = clientId;
            this.clientSecret = clientSecret;
            this.clientSecretFallback = clientSecretFallback;
            this.scope = scope;
            this.logger = logger;
        }

        internal bool HasCredentials => !string.IsNullOrEmpty(clientId) && !string.IsNullOrEmpty(clientSecret);
    }

    // Holds its settings only: the stand-in service is local and asks for no token, but a sign-in needs a client id and secret.
    public class ForgeOAuth2TokenProvider
    {
        private readonly ForgeOAuth2TokenProviderOptions options;

        public ForgeOAuth2TokenProvider(ForgeOAuth2TokenProviderOptions options)
        {
            this.options = options ?? throw new ArgumentNullException(nameof(options));
        }

        internal bool HasCredentials => options.HasCredentials;
    }

    public class SharedComponentLogger
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(SharedComponentLogger));

        public void Log(string message, LogLevel level)
        {
            switch (level)
            {
                case LogLevel.Debug:
                    log.Debug(message);
                    break;
                case LogLevel.Warning:
                    log.Warn(message);
                    break;
                case LogLevel.Error:
                    log.Error(message);
                    break;
                default:
                    log.Info(message);
                    break;
            }
        }
    }
}
