// Stand-in for the app's cloud service (sign-in service and device server): starts it on loopback, all in memory.
using System;
using System.Linq;
using System.Threading.Tasks;
using ApiService.Utility;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Stubs.Cloud
{
    public static class CloudStandIn
    {
        public const string GALRELIA_ROOT = "/galrelia/";
        public const string MELNONEX_ROOT = "/melnonex/";
        public const string PUSH_ROOT = "/fcm/";

        /// <summary>
        /// Starts the stand-in on url (e.g. http://127.0.0.1:5080, or port 0 for a free one: read
        /// the bound address from app.Urls). Dispose the app to stop it.
        /// </summary>
        public static async Task<WebApplication> StartAsync(string url)
        {
            var builder = WebApplication.CreateBuilder();
            builder.WebHost.UseUrls(url);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.Services.AddSignalR();
            builder.Services.AddSingleton<CloudState>();
            var app = builder.Build();
            var cloud = app.Services.GetRequiredService<CloudState>();
            string hubPath = GALRELIA_ROOT + ApiConstants.SR_HUB_PATH_GALRELIA;
            app.UseWebSockets();
            app.Use((ctx, next) => IotHub.Authorize(ctx, next, cloud, hubPath));
            cloud.Map(app, GALRELIA_ROOT, true);
            cloud.Map(app, MELNONEX_ROOT, false);
            cloud.MapPushes(app, PUSH_ROOT);
            app.MapHub<IotHub>(hubPath);
            await app.StartAsync();
            return app;
        }
    }

    public static class Program
    {
        /// <summary>dotnet run --project stubs/Server -- --urls http://127.0.0.1:5080</summary>
        public static async Task Main(string[] args)
        {
            int at = Array.IndexOf(args, "--urls");
            string url = at >= 0 && at + 1 < args.Length ? args[at + 1]
                : args.FirstOrDefault(a => a.StartsWith("--urls="))?.Substring(7) ?? "http://127.0.0.1:5080";
            var app = await CloudStandIn.StartAsync(url);
            Console.WriteLine("Listening on " + string.Join(", ", app.Urls) + " (cloud stand-in; point the app at it with ZALRAVEL_CLOUD_URL)");
            await app.WaitForShutdownAsync();
        }
    }
}
