using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using ApiService;
using ApiService.Models;
using Stubs.Cloud;
using MvvmCross;
using MvvmCross.Plugin.Messenger;
using Xunit;
using ZALRAVEL.Droid;
using ZALRAVEL.Functions.Messages;
using ZALRAVEL.Functions.Prefs;
using ZALRAVEL.Pages;
using ZALRAVEL.Services;
using ZALRAVEL.ViewModels;

namespace ZALRAVEL.Tests.Start
{
    /// <summary>
    /// The program, started as the launcher starts it (MainActivity on the Android stand-in's
    /// main thread), with the cloud stand-in on loopback and an empty data folder.
    /// </summary>
    [Collection("App")]
    public class StartTests
    {
        [Fact]
        public async Task Start_WithNoSavedTokens_ShowsTheLoginPage()
        {
            await RunAsync(() => Task.CompletedTask, (host, page) =>
            {
                Assert.IsType<UserLoginPage>(page);
                Assert.IsType<UserLoginViewModel>(page.BindingContext);
                return Task.CompletedTask;
            });
        }

        [Fact]
        public async Task Start_WithSavedTokens_ShowsTheDashboard()
        {
            await RunAsync(async () =>
            {
                var account = new ApiAccount { email = "start@example.com", password = "Start-pass-1" };
                await Manager.Instance.CreateAccountAsyncGalrelia(CoreApp.Customer, account, "");
                var fresh = await Manager.Instance.LoginGalreliaThermoAsync(CoreApp.Customer, account);
                var prefs = new PrefService();
                prefs.Set<API_LOGIN_TOKEN_ID>(fresh.idToken);
                prefs.Set<API_LOGIN_TOKEN_REF>(fresh.refreshToken);
            }, (host, page) =>
            {
                Assert.IsType<MainDetailPage>(page);
                return Task.CompletedTask;
            });
        }

        [Fact]
        public async Task TappedPushNotification_HandsItsIdToTheRunningMainActivity()
        {
            await RunAsync(() => Task.CompletedTask, async (host, page) =>
            {
                new JalnetroFirebaseMessagingService().OnMessageReceived(new Firebase.Messaging.RemoteMessage(
                    new Dictionary<string, string> { { "title", "Invitation" }, { "body", "A device is shared with you" }, { "fcmId", "1" } }));
                var notifications = (NotificationManager) Application.Context.GetSystemService(Android.Content.Context.NotificationService);
                var shown = notifications.ActiveNotifications[JalnetroFirebaseMessagingService.NOTIFICATION_ID];
                Assert.Equal("A device is shared with you", shown.Text);

                var main = host.Activity;
                var tapped = new TaskCompletionSource<MessagePushNotification>();
                var token = Mvx.IoCProvider.Resolve<IMvxMessenger>().SubscribeOnMainThread<MessagePushNotification>(m => tapped.TrySetResult(m));
                shown.ContentIntent.Send();

                var message = await tapped.Task.WaitAsync(TimeSpan.FromSeconds(10));
                Assert.Equal("1", message.Id);
                Assert.Same(main, message.Sender);
                Assert.Same(main, host.Invoke(() => host.Activity));
                GC.KeepAlive(token);
            });
        }

        /// <summary>Prepares the data folder and cloud, starts the app and checks it once it shows the login page or the dashboard.</summary>
        private static async Task RunAsync(Func<Task> prepare, Func<ActivityHost, Xamarin.Forms.Page, Task> check)
        {
            var dataDir = Path.Combine(Path.GetTempPath(), "zalravel-start-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("ZALRAVEL_DATA_DIR", dataDir);
            await using var cloud = await CloudStandIn.StartAsync("http://127.0.0.1:0");
            Environment.SetEnvironmentVariable("ZALRAVEL_CLOUD_URL", cloud.Urls.First());
            await prepare();
            var host = ActivityHost.Start<MainActivity>();
            try
            {
                Xamarin.Forms.Page page = null;
                for (int i = 0; i < 200 && !(page is UserLoginPage || page is MainDetailPage); i++)
                {
                    await Task.Delay(100);
                    page = host.Invoke(() => ((Xamarin.Forms.Application.Current?.MainPage as Xamarin.Forms.FlyoutPage)?.Detail as Xamarin.Forms.NavigationPage)?.CurrentPage);
                }
                await check(host, page);
                Assert.Null(host.Crash);
            }
            finally
            {
                host.Stop();
                Directory.Delete(dataDir, true);
            }
        }
    }
}
