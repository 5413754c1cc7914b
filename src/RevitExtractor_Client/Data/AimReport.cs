using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;

namespace Autodesk.RevitExtractor.Data
{
    /// <summary>
    /// Serialized with camelCase names, so CollectionId is written as "collectionId"; renaming a
    /// property changes its JSON key.
    /// </summary>
    [JsonObject(NamingStrategyType=typeof(CamelCaseNamingStrategy))]
    internal class AimReport
    {
        /// <summary>
        /// true if OSS upload success, false otherwise
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// Ids are plain strings; a null id is written as JSON null under default serializer
        /// settings.
        /// </summary>
        public string CollectionId { get; set; }

        public string ProjectId { get; set; }

        public string ModelId { get; set; }

        public string SnapshotId { get; set; }

        public long ErrorCode { get; set; }

        /// <summary>
        /// gather some statistics for rvt file during aim export, which will be stored in the manifest file
        /// </summary>
        public AimExportMetrics AimExportMetrics { get; set; }
    }

    /// <summary>
    /// The same camelCase rule applies, so ExportedElemCount becomes "exportedElemCount".
    /// </summary>
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    internal class RvtModelExportMetrics
    {
        public long ExportedElemCount { get; set; }

        public long CreatedElemCount { get; set; }

        public long RestoredElemCount { get; set; }

        public long UpdatedElemCount { get; set; }

        public long DeletedElemCount { get; set; }

        public long ExportedParamCount { get; set; }

        public long ExportedPropertyCount { get; set; }

        public long ExportedReferenceCount { get; set; }

        /// <summary>
        /// key: component schema name (lowercase); value: component instance count for this schema
        /// </summary>
        public IDictionary<String, long> GenericComponentMetrics { get; set; }
    }

    /// <summary>
    /// statistics for registering parameters to AIM parameter definition manager
    /// </summary>
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    internal class RvtModelParamMetrics
    {

        /// <summary>
        /// count of builtin parameters need to register, duplicated ones are excluded
        /// </summary>
        public long UniqueBuiltinParamsCount { get; set; }
        
        /// <summary>
        /// count of local Revit custom parameters need to register, duplicated ones are excluded
        /// </summary>
        public long CustomLocalParamsCount { get; set; }
        
        /// <summary>
        /// count of Forge parameters need to register, duplicated ones are excluded
        /// </summary>
        public long CustomForgeParamsCount { get; set; }
        
        /// <summary>
        /// count of parameters which are newly registered to Forge in current export session
        /// </summary>
        public long NewlyRegisteredParamsCount { get; set; }

        /// <summary>
        /// count of parameters registered to Forge with exception raised
        /// </summary>
        public long ErrorRegisteredParamsCount { get; set; }

        /// <summary>
        /// definitions mapping between Forge and in-process are consistent, but parameters are duplicated within the hub
        /// </summary>
        public long DuplicatedInHubParamsCount { get; set; }

        /// <summary>
        /// Json.NET writes a TimeSpan as a string rather than a number, for example 90 seconds as
        /// "00:01:30".
        /// </summary>
        public TimeSpan RegisterParamTime { get; set; }
    }

    /// <summary>
    /// IsUpdateJob is nullable, so an unknown job kind is written as JSON null unless the settings
    /// ignore nulls.
    /// </summary>
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    internal class AimExportMetrics
    {
        /// <summary>
        /// true if the rvt export is aim/incremental update; false otherwise
        /// </summary>
        public bool? IsUpdateJob { get; set; }

        /// <summary>
        /// The camelCase strategy renames properties but by default leaves dictionary keys as
        /// given, so task names appear unchanged; each duration is written like RegisterParamTime.
        /// </summary>
        public Dictionary<string, TimeSpan> TotalDurationForTask { get; set; }

        public RvtModelExportMetrics RvtMetrics { get; set; }
        
        public RvtModelParamMetrics RvtParamMetrics { get; set; }
    }
}
