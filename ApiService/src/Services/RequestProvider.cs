/*
 * Routes every cloud call through SendAsync on one shared HttpClient. The GET and POST wrappers
 * supply the method, URI, optional JSON and token, then deserialize the returned text. SendAsync
 * returns the body only on a success status. Otherwise ToApiException builds the ApiException, or
 * the catch filter does for transport errors, unless the caller passes toApiException false.
 */
using ApiService.Utility;
using MITEVEX.Utility.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace ApiService.Services
{
    /// <summary>
    /// IRequestProvider over HttpClient: JSON bodies (Newtonsoft), bearer token, and any failed call
    /// as an ApiException with the server's message and error type.
    /// </summary>
    public class RequestProvider : IRequestProvider
    {
        /// <summary>
        /// Shared by every instance and call; its 30-second timeout surfaces as
        /// TaskCanceledException, which the catch below maps to RequestTimeout.
        /// </summary>
        static readonly HttpClient _Client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        public async Task<TResult> GetAsync<TResult>(string uri, string token = "", bool toApiException = true, bool log = false)
        {
            string body = await SendAsync(HttpMethod.Get, uri, null, null, token, toApiException, log).ConfigureAwait(false);
            return JsonConvert.DeserializeObject<TResult>(body);
        }

        public Task<TResult> PostAsync<TResult>(string uri, TResult data, string token = "", bool toApiException = true, bool log = false)
            => PostAsync<TResult, TResult>(uri, data, token, toApiException, log);

        public async Task<TResult> PostAsync<TResult, TIngress>(string uri, TIngress data, string token = "", bool toApiException = true, bool log = false)
        {
            string body = await PostAsyncToString(uri, data, token, "application/json", toApiException, log).ConfigureAwait(false);
            return JsonConvert.DeserializeObject<TResult>(body);
        }

        /// <summary>
        /// The data is always serialized as JSON; mediaType only sets the Content-Type label, and
        /// the answer comes back as raw text without deserializing.
        /// </summary>
        public Task<string> PostAsyncToString<TIngress>(string uri, TIngress data, string token = "", string mediaType = "application/json", bool toApiException = true, bool log = false)
            => SendAsync(HttpMethod.Post, uri, JsonConvert.SerializeObject(data), mediaType, token, toApiException, log);

        /// <summary>
        /// Sends the request and returns the answer's text. With toApiException false, failures keep their own exception.
        /// </summary>
        static async Task<string> SendAsync(HttpMethod method, string uri, string json, string mediaType, string token, bool toApiException, bool log)
        {
            if (log) Logger.D($"{method} {uri} {json}", nameof(RequestProvider));
            HttpResponseMessage response;
            try
            {
                using (var request = new HttpRequestMessage(method, uri))
                {
                    // A null or empty token, the default, sends no Authorization header.
                    if (!string.IsNullOrEmpty(token))
                        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    if (json != null)
                        request.Content = new StringContent(json, Encoding.UTF8, mediaType);
                    response = await _Client.SendAsync(request).ConfigureAwait(false);
                }
            }
            catch (Exception ex) when (toApiException && (ex is HttpRequestException || ex is TaskCanceledException || ex is InvalidOperationException || ex is UriFormatException))
            {
                // The filter matches only when toApiException is true, so otherwise these
                // exceptions reach the caller unchanged; a timeout becomes 408 RequestTimeout,
                // while connection errors and bad URIs become 503 NoInternet.
                bool timeout = ex is TaskCanceledException;
                throw new ApiException(timeout ? HttpStatusCode.RequestTimeout : HttpStatusCode.ServiceUnavailable, ex.Message,
                    timeout ? e_ApiExceptionType.RequestTimeout : e_ApiExceptionType.NoInternet, ex.Message);
            }
            // The response is declared outside the request's using block so it outlives it, and it
            // is disposed here after its body is read.
            using (response)
            {
                // Read before the status check so the same text feeds the log, the success result
                // and the error message.
                string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (log) Logger.D($"{method} {uri} -> {(int)response.StatusCode} {body}", nameof(RequestProvider));
                if (response.IsSuccessStatusCode)
                    return body;
                // Without ApiException, an error status still throws, as HttpRequestException with
                // the body as its message and the status code attached.
                if (!toApiException)
                    throw new HttpRequestException(body, null, response.StatusCode);
                throw ToApiException(response.StatusCode, response.ReasonPhrase, body);
            }
        }

        /// <summary>
        /// Reads the cloud's error body {ctype, operationErrorCode, type, message, details}; another body becomes the message as it is.
        /// </summary>
        static ApiException ToApiException(HttpStatusCode status, string reason, string body)
        {
            // Starts from the raw body, or from the reason phrase when the body is blank, so
            // answers that are not JSON keep readable text.
            string message = string.IsNullOrWhiteSpace(body) ? reason : body;
            e_ApiExceptionType type = e_ApiExceptionType.RequestError;
            try
            {
                // Text that is not JSON throws JsonException, which is swallowed: e.g. the body
                // 'Bad Gateway' yields that message with type RequestError.
                JObject error = JObject.Parse(body);
                message = (string)error["message"] ?? message;
                int? ctype = error["ctype"]?.Type == JTokenType.Integer ? (int)error["ctype"] : (int?)null;
                // The named 'type' wins; when it is absent or not a member name, an integer
                // 'ctype' that is a defined enum value is used, and otherwise RequestError.
                if (!Enum.TryParse((string)error["type"], out type))
                    type = ctype != null && Enum.IsDefined(typeof(e_ApiExceptionType), ctype.Value) ? (e_ApiExceptionType)ctype.Value : e_ApiExceptionType.RequestError;
            }
            catch (JsonException) { }
            return new ApiException(status, message, type, reason);
        }
    }
}
