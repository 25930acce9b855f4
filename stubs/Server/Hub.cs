// Stand-in for the cloud service: the SignalR hub the app opens with its id token (SendCommand in, PushToClient out).
using System.Security.Claims;
using System.Threading.Tasks;
using ApiService.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;

namespace Stubs.Cloud
{
    public class IotHub : Hub
    {
        readonly CloudState _Cloud;

        public IotHub(CloudState cloud) { _Cloud = cloud; }

        /// <summary>Applies the control frame to the stored parameters of the device; 0 when applied, -1 otherwise.</summary>
        public int SendCommand(IotMessage msg) => _Cloud.Control(true, Context.UserIdentifier, msg?.MacAddress, msg?.Data?.Message) ? 0 : -1;

        /// <summary>
        /// Lets only a valid id token (Authorization header, or access_token in the query for
        /// WebSockets) reach the hub, and makes its subject the connection's user.
        /// </summary>
        public static async Task Authorize(HttpContext ctx, RequestDelegate next, CloudState cloud, string path)
        {
            if (ctx.Request.Path.StartsWithSegments(path))
            {
                string token = CloudState.Bearer(ctx) ?? ctx.Request.Query["access_token"];
                string email = cloud.EmailOfIdToken(token);
                if (email == null)
                {
                    ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    return;
                }
                ctx.User = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.NameIdentifier, email) }, "Bearer"));
            }
            await next(ctx);
        }
    }
}
