using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Android.App;
using MvvmCross;
using MvvmCross.Plugin.Messenger;
using Xunit;
using ZALRAVEL.Droid;
using ZALRAVEL.Tests.Jobs;
using ZALRAVEL.Functions.Messages;
using ZALRAVEL.Pages;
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
            await using var app = await RunningApp.StartAsync();
            var page = app.CurrentPage;
            Assert.IsType<UserLoginPage>(page);
            Assert.IsType<UserLoginViewModel>(page.BindingContext);
        }

        [Fact]
        public async Task Start_WithSavedTokens_ShowsTheDashboard()
        {
            await using var app = await RunningApp.StartLoggedInAsync();
            Assert.IsType<MainDetailPage>(app.CurrentPage);
        }

        [Fact]
        public async Task TappedPushNotification_HandsItsIdToTheRunningMainActivity()
        {
            await using var app = await RunningApp.StartAsync();
            var host = app.Host;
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
        }
    }
}
