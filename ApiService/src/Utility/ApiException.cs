using MITEVEX.Lang.Core;
using System;
using System.Net;

namespace ApiService.Utility
{
    /// <summary>
    /// A cloud call that failed: the HTTP status, the server's message and its error type.
    /// </summary>
    public class ApiException : Exception
    {
        public HttpStatusCode HttpErrorCode { get; }
        public e_ApiExceptionType ApiExceptionType { get; }
        /// <summary>The transport's own description of the failure (reason phrase or connection error).</summary>
        public string HttpErrorDescription { get; }

        public ApiException(HttpStatusCode httpErrorCode, string message) : base(message)
        {
            HttpErrorCode = httpErrorCode;
        }

        public ApiException(HttpStatusCode httpErrorCode, string message, e_ApiExceptionType type, string httpErrorDescription) : base(message)
        {
            HttpErrorCode = httpErrorCode;
            ApiExceptionType = type;
            HttpErrorDescription = httpErrorDescription;
        }

        /// <summary>The app's text for the error type, or the server's message for a type without one.</summary>
        public string ApiExceptionMessage()
        {
            int textId = ApiUtility.ApiExceptionMessageToZALRAVEL(ApiExceptionType);
            return textId != (int)ApiExceptionType ? LanguageManager.Instance[textId] : Message;
        }
    }

    /// <summary>
    /// The session can't go on (the refresh token was refused): the user must sign in again.
    /// </summary>
    public class SessionException : Exception
    {
        /// <summary>The message is the app's text for the type (ApiUtility.SessionExceptionMessageToZALRAVEL).</summary>
        public SessionException(e_SessionExceptionType type, Exception inner = null)
            : base(LanguageManager.Instance[ApiUtility.SessionExceptionMessageToZALRAVEL(type)], inner)
        {
        }
    }
}
