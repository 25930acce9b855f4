/*
 * Runs Manager.Instance against an HttpListener on a free loopback port, which stands in for the
 * cloud. The constructor points the cloud URL setting at that port and starts Serve. Serve records
 * every request (method, path, Authorization header, body) and answers with the next queued status
 * and body, in order. Each test enqueues its answers first, then calls the manager and checks the
 * recorded requests and the result or exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using ApiService;
using ApiService.Models;
using ApiService.Utility;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ZALRAVEL.Tests.Api
{
    /// <summary>Manager against a plain listener on loopback that plays the cloud (ZALRAVEL_CLOUD_URL points at it).</summary>
    [Collection("App")]
    public class ManagerTests : IDisposable
    {
        readonly HttpListener _Listener = new HttpListener();
        readonly Queue<(int status, string body)> _Answers = new Queue<(int, string)>();
        readonly List<(string method, string path, string auth, string body)> _Requests = new List<(string, string, string, string)>();

        public ManagerTests()
        {
            // Binding to port 0 lets the OS pick a free port, and the probe is stopped so that the
            // HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _Listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _Listener.Start();
            // The setting is an environment variable and so is process-wide; the shared "App"
            // collection keeps xUnit from running these tests in parallel with other tests in that
            // collection.
            Environment.SetEnvironmentVariable(ApiConstants.CLOUD_URL_SETTING, $"http://127.0.0.1:{port}");
            // The task is discarded: the loop runs until Dispose closes the listener, when
            // GetContextAsync throws and Serve returns.
            _ = Serve();
        }

        async Task Serve()
        {
            while (_Listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _Listener.GetContextAsync(); } catch { return; }
                using (var reader = new StreamReader(ctx.Request.InputStream))
                    _Requests.Add((ctx.Request.HttpMethod, ctx.Request.Url.PathAndQuery, ctx.Request.Headers["Authorization"], reader.ReadToEnd()));
                // Answers go out in the order they were enqueued; a request with no answer queued
                // makes Dequeue throw, which ends the loop.
                var (status, body) = _Answers.Dequeue();
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                ctx.Response.StatusCode = status;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
        }

        public void Dispose() => _Listener.Close();

        /// <summary>
        /// Builds an unsigned token in base64url without padding, whose payload exp, in Unix
        /// seconds, decides whether the token counts as expired.
        /// </summary>
        static string Jwt(long exp)
        {
            string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            return B64("{\"alg\":\"none\"}") + "." + B64("{\"sub\":\"a@b.c\",\"exp\":" + exp + "}") + ".sig";
        }

        [Fact]
        public async Task CreateGateway_WithAnExpiredIdToken_RefreshesItFirst()
        {
            string expired = Jwt(DateTimeOffset.UtcNow.AddHours(-1).ToUnixTimeSeconds());
            string renewed = Jwt(DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds());
            // Two answers in call order: first the refresh reply, whose body is the new token,
            // then the add-gateway result.
            _Answers.Enqueue((200, renewed));
            _Answers.Enqueue((200, "{\"result\":\"success\"}"));

            ApiGateway res = await Manager.Instance.CreateGatewayAsyncGalrelia(
                new ApiGateway { mac_address = "aabbccddeeff", type = e_DevId.GIW01MR_CHRONO, number = 1 }, expired, "the-refresh-token");

            Assert.Equal(("POST", "/galrelia/account/refresh"), (_Requests[0].method, _Requests[0].path));
            Assert.Equal("the-refresh-token", (string)JObject.Parse(_Requests[0].body)["refreshToken"]);
            Assert.Equal(("POST", "/galrelia/gateways/add", "Bearer " + renewed), (_Requests[1].method, _Requests[1].path, _Requests[1].auth));
            Assert.Equal("aabbccddeeff", (string)JObject.Parse(_Requests[1].body)["mac_address"]);
            Assert.Equal(e_Result.Ok, ApiUtility.GetCallResult(res.result));
            Assert.Equal(renewed, res.IdToken);
        }

        [Fact]
        public async Task ErrorAnswer_BecomesApiException_WithTheServersMessageAndType()
        {
            // 409 is expected to surface as HttpStatusCode.Conflict, and the "type" text as
            // e_ApiExceptionType.DeviceAlreadyLinked.
            _Answers.Enqueue((409, "{\"ctype\":3364,\"operationErrorCode\":0,\"type\":\"DeviceAlreadyLinked\",\"message\":\"This gateway is already linked\",\"details\":null}"));

            var ex = await Assert.ThrowsAsync<ApiException>(() =>
                Manager.Instance.CreateGatewayAsync(new ApiGateway { mac_address = "aabbccddeeff" }, "melnonex-token"));

            Assert.Equal(("/melnonex/gateways/add", "Bearer melnonex-token"), (_Requests[0].path, _Requests[0].auth));
            Assert.Equal((HttpStatusCode.Conflict, e_ApiExceptionType.DeviceAlreadyLinked, "This gateway is already linked"),
                (ex.HttpErrorCode, ex.ApiExceptionType, ex.Message));
        }

        [Fact]
        public async Task RefusedRefreshToken_BecomesSessionException()
        {
            _Answers.Enqueue((401, "{\"ctype\":3206,\"type\":\"CheckLoginData\",\"message\":\"refresh token not valid\"}"));

            var ex = await Assert.ThrowsAsync<SessionException>(() => Manager.Instance.LoadAccountAsyncGalrelia(false, "not-a-jwt", "old"));

            Assert.Equal(MITEVEX.Lang.Core.LanguageManager.Instance[4178], ex.Message);
            // Only one answer was queued, so a single recorded request also proves nothing was
            // sent after the refused refresh.
            Assert.Single(_Requests);
        }
    }
}
