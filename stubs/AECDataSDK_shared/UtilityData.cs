// Stand-in for the AECDM shared component SDK (AECDataSDK_shared): error and log-level types of Autodesk.AECDMSharedComponent.UtilityData.
namespace Autodesk.AECDMSharedComponent.UtilityData
{
    public enum ErrorCode
    {
        Success = 0,
        MissingConfiguration = 1,
        InvalidDocument = 2,
        WriteFailed = 3,
        AuthenticationFailed = 4
    }

    public class Error
    {
        internal Error(ErrorCode errorCode, string errorContext)
        {
            ErrorCode = errorCode;
            ErrorContext = errorContext;
        }

        public ErrorCode ErrorCode { get; }
        public string ErrorContext { get; }
    }

    public enum LogLevel
    {
        Debug,
        Info,
        Warning,
        Error
    }
}
