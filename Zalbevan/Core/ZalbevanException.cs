/*
 * Defines the numeric error codes and an exception that carries one of them along with its message
 * and an optional inner exception. An exception built from a message alone gets the Unknown code.
 */
namespace Zalbevan
{
    using System;

    /// <summary>
    /// The error codes that the service answers its clients with (in ZalbevanException and error responses).
    /// </summary>
    public enum ZalbevanErrorCodes
    {
        Success = 0,
        /// <summary>
        /// Each member after AccessDenied takes the next number in order, so
        /// ActionEditorCopyPasteOperationParameterNull is 1001, ActionNotFound is 1004 and
        /// ZalbevanMetadataError is 1064. Inserting or removing a member in the middle renumbers
        /// every later one, so any number already stored or sent would then name a different code.
        /// </summary>
        AccessDenied = 1000,
        ActionEditorCopyPasteOperationParameterNull,
        ActionEditorPluginTemplateActionCreateSupport,
        ActionNoMultipleStates,
        ActionNotFound,
        ApplicationProfileNotFound,
        BadOperation,
        BadParameter,
        BadRequest,
        CannotStopServiceWhenZalbevanApplicationIsActive,
        CommandExecutionFailed,
        DeviceDoesNotSupportFunctionality,
        DeviceIsNotWizardMode,
        DeviceNotConnected,
        DeviceNotFound,
        DeviceNotSupported,
        DuplicateDeviceId,
        ErrorProtocolVersionMismatch,
        FileNotFound,
        ForbiddenOperation,
        GeneralError,
        GenericError,
        HttpError,
        InconsistentMarketplaceResponse,
        InternalError,
        InternetAccessFailed,
        InvalidArgument,
        InvalidContent,
        InvalidData,
        InvalidFileFormat,
        InvalidOperation,
        InvalidParameter,
        InvalidParameterValue,
        InvalidPluginActionMessageData,
        InvalidState,
        InvalidValueType,
        LDS_OPERATION_FAILED,
        NeedToLogIn,
        NoActionFound,
        NoLedDataUpdated,
        NotFound,
        NotLoggedInAdmin,
        NotSupported,
        ParseError,
        PluginActionNotFound,
        PluginInstallationFailed,
        PluginNotFound,
        PluginPackageInvalid,
        PluginPackageManagementRequestNotCompleted,
        ProfileExtractionFailure,
        ProfileImportExtractionFailure,
        ProfileLastStep,
        ProfileLoadFailed,
        ProfileLoadFailure,
        ProfileSave,
        RequestFailed,
        ServiceOperationFailed,
        SessionReferenceInUse,
        Unknown,
        UnknownError,
        UnknownMethod,
        UrlArgumentsNotValid,
        UrlNotValid,
        ValueNotFound,
        ZalbevanMetadataError,
    }

    /// <summary>An error that carries the code the service answers with.</summary>
    public class ZalbevanException : Exception
    {
        public ZalbevanException(String message)
            : this(message, ZalbevanErrorCodes.Unknown, null)
        {
        }

        /// <summary>
        /// The code is fixed at construction; innerException defaults to null and becomes the base
        /// exception's InnerException.
        /// </summary>
        public ZalbevanException(String message, ZalbevanErrorCodes errorCode, Exception innerException = null)
            : base(message, innerException)
            => this.ErrorCode = errorCode;

        public ZalbevanErrorCodes ErrorCode { get; }
    }
}
