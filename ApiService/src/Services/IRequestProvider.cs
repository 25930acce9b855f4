/*
 * Declares asynchronous GET and POST calls to a URI that turn the reply into TResult or return it
 * as a string. Every call takes an optional token, plus flags for turning failures into API
 * exceptions and for logging.
 */
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;

namespace ApiService.Services
{
    /// <summary>
    /// Performs REST requests against a specific URI.
    /// </summary>
    public interface IRequestProvider
    {
        Task<TResult> GetAsync<TResult>(string uri, string token = "", bool toApiException = true, bool log = false);
        Task<TResult> PostAsync<TResult>(string uri, TResult data, string token = "", bool toApiException = true, bool log = false);
        Task<TResult> PostAsync<TResult, TIngress>(string uri, TIngress data, string token = "", bool toApiException = true, bool log = false);
        Task<string> PostAsyncToString<TIngress>(string uri, TIngress data, string token = "", string mediaType = "application/json", bool toApiException = true, bool log = false);
    }
}
