// Stand-in for Google Play services (Android.Gms.*), Firebase Messaging (with the delivery of pushes) and AndroidX NotificationCompat.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace Android.Gms.Common
{
    public sealed class ConnectionResult : Java.Lang.Object
    {
        public const int Success = 0;
        public const int ServiceMissing = 1;
    }

    /// <summary>Play services are taken as present and up to date on the simulated phone.</summary>
    public class GoogleApiAvailability : Java.Lang.Object
    {
        public static GoogleApiAvailability Instance { get; } = new GoogleApiAvailability();

        public int IsGooglePlayServicesAvailable(Android.Content.Context context) => ConnectionResult.Success;

        public bool IsUserResolvableError(int errorCode) => errorCode == ConnectionResult.ServiceMissing;

        public string GetErrorString(int errorCode) => errorCode switch
        {
            ConnectionResult.Success => "SUCCESS",
            ConnectionResult.ServiceMissing => "SERVICE_MISSING",
            _ => "UNKNOWN_ERROR_CODE(" + errorCode + ")",
        };
    }
}

namespace Android.Gms.Tasks
{
    /// <summary>A Play services task: it completes once, with a result or an exception.</summary>
    public class Task : Java.Lang.Object
    {
        internal Task(System.Threading.Tasks.Task<Java.Lang.Object> inner)
        {
            Inner = inner;
        }

        internal System.Threading.Tasks.Task<Java.Lang.Object> Inner { get; }
    }
}

namespace Android.Gms.Extensions
{
    public static class TasksExtensions
    {
        public static TaskAwaiter<Java.Lang.Object> GetAwaiter(this Android.Gms.Tasks.Task task) => task.Inner.GetAwaiter();
    }
}

namespace Firebase.Messaging
{
    /// <summary>
    /// The app's registration for push messages: the token is made on this phone, once per app
    /// install (per run of the app), and the cloud stand-in holds the pushes sent to it.
    /// </summary>
    public class FirebaseMessaging : Java.Lang.Object
    {
        private readonly Lazy<string> _Token = new Lazy<string>(() => "sim-" + Guid.NewGuid().ToString("N"));

        public static FirebaseMessaging Instance { get; } = new FirebaseMessaging();

        public Android.Gms.Tasks.Task GetToken() => new Android.Gms.Tasks.Task(System.Threading.Tasks.Task.Run(() => (Java.Lang.Object) new Java.Lang.String(_Token.Value)));

        /// <summary>
        /// Play services' part while the app's process runs: every half second the pushes that the
        /// cloud stand-in (ZALRAVEL_CLOUD_URL, as for the app) holds for this phone's token are
        /// taken, and each is handed to the app's messaging service on this worker thread. When
        /// several services declare MESSAGING_EVENT, Android takes the first the manifest lists;
        /// here that is the first by name.
        /// </summary>
        internal static async System.Threading.Tasks.Task DeliverAsync(Assembly app, System.Threading.CancellationToken stop)
        {
            Type type = app.GetTypes()
                .Where(t => t.IsSubclassOf(typeof(FirebaseMessagingService)) && t.GetCustomAttributes<Android.App.IntentFilterAttribute>().Any(f => f.Actions.Contains("com.google.firebase.MESSAGING_EVENT")))
                .OrderBy(t => t.GetCustomAttribute<Android.App.ServiceAttribute>()?.Name, StringComparer.Ordinal).FirstOrDefault();
            FirebaseMessagingService service = null;
            using var http = new System.Net.Http.HttpClient();
            while (type != null && !stop.IsCancellationRequested)
            {
                string cloud = Environment.GetEnvironmentVariable("ZALRAVEL_CLOUD_URL");
                try
                {
                    await System.Threading.Tasks.Task.Delay(500, stop);
                    if (string.IsNullOrWhiteSpace(cloud))
                        continue;
                    using var pushes = JsonDocument.Parse(await http.GetStringAsync(cloud.TrimEnd('/') + "/fcm/" + Instance._Token.Value, stop));
                    foreach (JsonElement push in pushes.RootElement.EnumerateArray())
                    {
                        if (service == null)
                        {
                            service = (FirebaseMessagingService) Activator.CreateInstance(type);
                            service.OnCreate();
                        }
                        push.TryGetProperty("notification", out JsonElement n);
                        string Text(string name) => n.ValueKind == JsonValueKind.Object && n.TryGetProperty(name, out JsonElement v) ? v.GetString() : null;
                        var data = push.TryGetProperty("data", out JsonElement d) ? d.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.GetString()) : null;
                        service.OnMessageReceived(new RemoteMessage(data, Text("title"), Text("body")));
                    }
                }
                catch (OperationCanceledException)
                {
                }
                catch (System.Net.Http.HttpRequestException)
                {
                    // no connection to the cloud: the pushes wait there
                }
            }
        }
    }

    /// <summary>A push message: its optional notification part and its data.</summary>
    public class RemoteMessage : Java.Lang.Object
    {
        private readonly Notification _Notification;

        public RemoteMessage(IDictionary<string, string> data, string title = null, string body = null)
        {
            Data = data ?? new Dictionary<string, string>();
            if (title != null || body != null)
                _Notification = new Notification(title, body);
        }

        public IDictionary<string, string> Data { get; }

        public Notification GetNotification() => _Notification;

        public override string ToString() => $"RemoteMessage{{title={_Notification?.Title}, body={_Notification?.Body}, data={string.Join(",", Data)}}}";

        public class Notification : Java.Lang.Object
        {
            internal Notification(string title, string body)
            {
                Title = title;
                Body = body;
            }

            public string Title { get; }

            public string Body { get; }
        }
    }

    /// <summary>The service that gets new tokens and push messages.</summary>
    public class FirebaseMessagingService : Android.App.Service
    {
        public virtual void OnNewToken(string token)
        {
        }

        public virtual void OnMessageReceived(RemoteMessage message)
        {
        }
    }
}

namespace AndroidX.Core.App
{
    public class NotificationCompat : Java.Lang.Object
    {
        public class Builder : Java.Lang.Object
        {
            private readonly Android.App.Notification _Notification = new Android.App.Notification();

            public Builder(Android.Content.Context context, string channelId)
            {
                _Notification.ChannelId = channelId;
            }

            public Builder SetContentTitle(string title) { _Notification.Title = title; return this; }

            public Builder SetContentText(string text) { _Notification.Text = text; return this; }

            public Builder SetSmallIcon(int icon) { _Notification.SmallIcon = icon; return this; }

            public Builder SetNumber(int number) { _Notification.Number = number; return this; }

            public Builder SetAutoCancel(bool autoCancel) { _Notification.AutoCancel = autoCancel; return this; }

            public Builder SetPriority(int priority) { _Notification.Priority = priority; return this; }

            public Builder SetDefaults(int defaults) { _Notification.Defaults = defaults; return this; }

            public Builder SetVisibility(int visibility) { _Notification.Visibility = visibility; return this; }

            public Builder SetContentIntent(Android.App.PendingIntent intent) { _Notification.ContentIntent = intent; return this; }

            public Android.App.Notification Build() => _Notification;
        }
    }
}
