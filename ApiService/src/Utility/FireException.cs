/*
 * Wraps a FireError in an exception whose HTTP status comes from the error's code string.
 */
using ApiService.Models;
using System;
using System.Net;

namespace ApiService.Utility
{
    public class FireException : Exception
    {
        public FireError FireError { get; }
        public HttpStatusCode HttpErrorCode{get;}
        public FireException(FireError error)
        {
            FireError = error;
            // A code like "404" gives status 404; a non-numeric code, or a null error whose code
            // access throws, gives BadRequest.
            try
            {
                if (int.TryParse(error.code, out int code))
                    HttpErrorCode = (HttpStatusCode)code;
                else
                    HttpErrorCode = HttpStatusCode.BadRequest;
            }
            catch { HttpErrorCode = HttpStatusCode.BadRequest; }
        }
        public override string Message => $"FireException:Code={FireError?.code};Message={FireError?.message};Status={FireError?.status}";
    }
}
