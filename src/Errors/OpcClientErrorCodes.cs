using System.Net;
using NationalInstruments.Skyline.MessageBus;

namespace NationalInstruments.Skyline.OpcClient.Errors
{
    /// <summary>
    /// ErrorCode Object containing all errors that may be returned from service
    /// </summary>
    public static class OpcClientErrorCodes
    {
        /// <summary>
        /// Represents Error Code when an internal exception of a operation
        /// </summary>
        public static readonly ErrorCode InternalError = ErrorCode.Register("OpcClient", "InternalError", "Internal error occured while performing the following operation. '{0}'", HttpStatusCode.InternalServerError);

        /// <summary>
        /// It'll get used when aggregated exception occured
        /// </summary>       
        public static readonly ErrorCode OneOrMoreErrorsOccurred = ErrorCode.Register("OpcClient", "OneOrMoreErrorsOccurred", "One or more errors occurred while performing the requested operation,", HttpStatusCode.InternalServerError);

         /// <summary>
        /// Represents Error code when file upload is not a valid request
        /// </summary>
        public static readonly ErrorCode FileUploadIsNotValidRequest = ErrorCode.Register("OpcClient", "FileUploadIsNotValidRequest", "File upload should be a multipart/form-data request with only one data part.", HttpStatusCode.BadRequest);

        /// <summary>
        /// Large file Error
        /// </summary>
        public static readonly ErrorCode LargeFileError = ErrorCode.Register("OpcClient", "LargeFileError", "File size is more than maximum allowed file size.", HttpStatusCode.BadRequest);

        /// <summary>
        /// Bad certificate file error
        /// </summary>
        public static readonly ErrorCode BadCertificateFile = ErrorCode.Register("OpcClient", "BadCertificateFile", "File is an invalid certificate file.", HttpStatusCode.BadRequest);

        /// <summary>
        /// When an invalid configuration is specified in the config file of the service
        /// </summary>
        public static readonly ErrorCode InvalidConfiguration = ErrorCode.Register("OpcClient", "InvalidConfiguration", "Invalid opcclient service configuration.", HttpStatusCode.InternalServerError);

        /// <summary>
        /// Represents database error code
        /// </summary>
        public static readonly ErrorCode DatabaseError = ErrorCode.Register("OpcClient", "DatabaseError", "Database error.", HttpStatusCode.InternalServerError);

        /// <summary>
        /// Represents operation cancelled error code
        /// </summary>
        public static readonly ErrorCode OperationCanceled = ErrorCode.Register("OpcClient", "OperationCanceled", "Operation canceled.", HttpStatusCode.InternalServerError);


        /// <summary>
        /// Represents FileId not found error code
        /// </summary>
        public static readonly ErrorCode FileIdNotFound = ErrorCode.Register("OpcClient", "FileIdNotFound", "File with id '{0}' not found.", HttpStatusCode.NotFound);

        /// <summary>
        /// Represents invalid URL error code
        /// </summary>
        public static readonly ErrorCode InvalidUrlFormat = ErrorCode.Register("OpcClient", "InvalidUrlFormat", "The requested URL '{0}' has invalid format.", HttpStatusCode.BadRequest);

        /// <summary>
        /// Represents not supported error code
        /// </summary>
        public static readonly ErrorCode NotSupported = ErrorCode.Register("OpcClient", "NotSupported", "The requested operation cannot be performed because the following is not supported: {0}.", HttpStatusCode.NotImplemented);


        /// <summary>
        /// Represents unable to connect error code
        /// </summary>
        public static readonly ErrorCode UnableToConnect = ErrorCode.Register("OpcClient", "UnableToConnect", "Unable to connect OpcServer at url '{0}'. '{1}'", HttpStatusCode.InternalServerError);

        /// <summary>
        /// Represents opc server error code
        /// </summary>
        public static readonly ErrorCode OpcServerError = ErrorCode.Register("OpcClient", "OpcServerError", "Following error occured while performing the requested operation: '{0}'", HttpStatusCode.InternalServerError);

        /// <summary>
        /// Represents opc server not found error code
        /// </summary>
        public static readonly ErrorCode OpcSessionNotFound = ErrorCode.Register("OpcClient", "OpcServerNotFound", "No session with id '{0}' found.", HttpStatusCode.NotFound);

        /// <summary>
        /// Represents opc server already exist error code
        /// </summary>
        public static readonly ErrorCode OpcSessionAlreadyExists = ErrorCode.Register("OpcClient", "OpcServerAlreadyExists", "Connection with '{0}' already exists.", HttpStatusCode.Conflict);


        /// <summary>
        /// Represents monitored item does not exist error code
        /// </summary>
        public static readonly ErrorCode MonitoredItemNotFound =  ErrorCode.Register("OpcClient", "MonitoredItemNotFound", "No monitored item with id '{0}' exist on server.", HttpStatusCode.NotFound);

        /// <summary>
        /// Represents invalid monitored  item parameter
        /// </summary>
        public static readonly ErrorCode InvalidMonitoredItemParameter = ErrorCode.Register("OpcClient", "InvalidMonitoredItemParameter", "Monitored item '{0}' has invalid parameter value for '{1}'.", HttpStatusCode.BadRequest);

        /// <summary>
        /// Represents monitored  item already exists
        /// </summary>
        public static readonly ErrorCode MonitorAlreadyExists = ErrorCode.Register("OpcClient", "MonitorAlreadyExists", "Item with '{0}' is already being monitored.", HttpStatusCode.Conflict);

        /// <summary>
        /// Represents monitored  item not supported
        /// </summary>
        public static readonly ErrorCode MonitoredItemNotSupported = ErrorCode.Register("OpcClient", "MonitoredItemNotSupported", "Monitoring item of '{0}' is  not supported.", HttpStatusCode.NotImplemented);
    }
}
