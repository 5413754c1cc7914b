// Replaces the maker's library ExtractorUtility (Autodesk.ExtractorUtility): the error codes and the exceptions that carry one.
using System;
using System.IO;

namespace Autodesk.ExtractorUtility
{
    // A code becomes the process exit code (Program returns (int)code). Besides Success = 0 and FILE_IS_BROKEN (Revit's
    // value), the codes are small positive numbers whose low 8 bits (the exit status seen on Linux) are all distinct and
    // differ from 0, from FILE_IS_BROKEN's 69 and from 253/254/255 (Program's own -3/-2/-1).
    public enum ErrorCodes
    {
        Success = 0,
        FILE_IS_BROKEN = -1073742523,
        NotImplementedError = 1,
        OutOfMemoryException = 2,
        OUT_OF_MEMORY_ERROR = 3,
        DWG_OUT_OF_MEMORY = 4,
        Timeout = 5,
        FailureProcessingErrors = 6,
        FailedToResolveFailure = 7,
        INTERNAL_FILE_MANAGMENT_ERROR = 8,
        InvalidResult = 9,
        EXPORTER_EXPORT_2DVIEW_ERROR = 10,
        EXPORTER_EXPORT_3DVIEW_ERROR = 11,
        EXPORTER_THUMBNAIL_EXPORT_ERROR = 12,
        EXPORTER_THUMBNAIL_GENERATION_ERROR = 13,
        ExportDwfxFailed = 14,
        ExportInfomation_Failed = 15,
        Export_Database_Failed = 16,
        RevitSdk_Abort_Exception = 17,
        RevitSdk_Linkfailedtoreload_Exception = 18,
        RevitSdk_Linkmissing_Exception = 19,
        SHOW_CROP_REGION_ERROR = 20,
        MissingRevitCoreEngine = 21,
        MissingSeedRVTFile = 22,
    }

    public abstract class AbstractException : Exception
    {
        protected AbstractException(ErrorCodes code, string message) : base(message)
        {
            Code = code;
        }

        public ErrorCodes Code { get; }
    }

    public class MissingRevitCoreEngineException : AbstractException
    {
        public MissingRevitCoreEngineException(DirectoryInfo folder)
            : base(ErrorCodes.MissingRevitCoreEngine, $"Revit Core Engine folder not found: {folder?.FullName}")
        {
        }
    }

    public class MissingSeedRVTFileException : AbstractException
    {
        public MissingSeedRVTFileException(FileInfo file)
            : base(ErrorCodes.MissingSeedRVTFile, $"Model file not found: {file?.FullName}")
        {
        }
    }

    // A conversion step that gave no valid result (AimTask throws it after reporting ErrorCodes.InvalidResult).
    public class ConversionException : AbstractException
    {
        public ConversionException(string message) : base(ErrorCodes.InvalidResult, message)
        {
        }
    }
}
