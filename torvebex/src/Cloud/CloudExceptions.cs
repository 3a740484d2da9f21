using System;

namespace torvebex.Cloud {

    #region MeasurementUploadException

    /// <summary>
    /// Represents measurement upload failures.
    /// </summary>
    public class MeasurementUploadException : Exception {
        /// <summary>
        /// The flag is fixed at construction because IsServerError has no setter, so a caught
        /// instance always reports what the thrower decided.
        /// </summary>
        public MeasurementUploadException(string message, bool serverError) : base(message) {
            IsServerError = serverError;
        }

        /// <summary>
        /// Indicates whether the failure was a server-side error.
        /// </summary>
        public bool IsServerError { get; }
    }
    #endregion

    #region CloudErrorException

    /// <summary>
    /// Represents cloud API errors.
    /// </summary>
    public class CloudErrorException : Exception {
        /// <summary>
        /// Only a message is kept; no inner exception is passed to the base.
        /// </summary>
        public CloudErrorException(string message) : base(message) {
        }
    }
    #endregion

    #region CloudTokenRefreshException

    /// <summary>
    /// Represents access-token refresh failures.
    /// </summary>
    internal class CloudTokenRefreshException : Exception {
        /// <summary>
        /// Being internal, this type can only be caught by name inside this assembly; other callers
        /// see it only as Exception.
        /// </summary>
        public CloudTokenRefreshException(string message) : base(message) {
        }
    }
    #endregion
}
