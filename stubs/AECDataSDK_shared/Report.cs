// Stand-in for the AECDM shared component SDK (AECDataSDK_shared): the report of one export and its metrics.
using System;
using System.Collections.Generic;
using Autodesk.AECDMSharedComponent.UtilityData;

namespace Autodesk.AECDMSharedComponentFactory
{
    public class AECDMExportReport
    {
        public AECDMModelMetrics AECDMModelMetrics { get; internal set; } = new AECDMModelMetrics();
        public AECDMParameterMetrics AECDMParameterMetrics { get; internal set; } = new AECDMParameterMetrics();
        public AECDMPerformanceMetrics AECDMPerformanceMetrics { get; internal set; } = new AECDMPerformanceMetrics();
        public string CollectionId { get; internal set; }
        public Error Error { get; internal set; }
        public bool? IsUpdateJob { get; internal set; }
        public string ModelId { get; internal set; }
        public string ProjectId { get; internal set; }
        public string SnapshotId { get; internal set; }
        public bool Success { get; internal set; }
    }

    public class AECDMModelMetrics
    {
        public IDictionary<string, long> ComponentStatistics { get; internal set; } = new SortedDictionary<string, long>();
        public long CreatedElemCount { get; internal set; }
        public long DeletedElemCount { get; internal set; }
        public long ExportedElemCount { get; internal set; }
        public long ExportedParamCount { get; internal set; }
        public long ExportedReferenceCount { get; internal set; }
        public long RestoredElemCount { get; internal set; }
        public long UpdatedElemCount { get; internal set; }
    }

    public class AECDMParameterMetrics
    {
        public long CustomForgeParamsCount { get; internal set; }
        public long CustomLocalParamsCount { get; internal set; }
        public long DuplicatedParamsCount { get; internal set; }
        public long ErrorRegisteredParamsCount { get; internal set; }
        public long NewlyRegisteredParamsCount { get; internal set; }
        public TimeSpan RegisterParamTime { get; internal set; }
        public long UniqueBuiltinParamsCount { get; internal set; }
    }

    public class AECDMPerformanceMetrics
    {
        public Dictionary<string, TimeSpan> TotalDurationForTask { get; } = new Dictionary<string, TimeSpan>();
    }
}
