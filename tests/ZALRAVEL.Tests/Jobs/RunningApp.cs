using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Android.App;
using ApiService;
using ApiService.Models;
using ApiService.Utility;
using Microsoft.AspNetCore.Builder;
using Stubs.Cloud;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;
using ZALRAVEL.Droid;
using ZALRAVEL.Functions.Prefs;
using ZALRAVEL.Pages;
using ZALRAVEL.Services;

namespace ZALRAVEL.Tests.Jobs
{
    /// <summary>
    /// The program as the launcher starts it (MainActivity on the Android stand-in's main thread), with the
    /// cloud stand-in on a free loopback port and an empty data folder. A job is run by doing what a tap does.
    /// </summary>
    public sealed class RunningApp : IAsyncDisposable
    {
        public const string Email = "user@example.com";
        public const string Password = "Password-1";

        private string _DataDir;

        public ActivityHost Host { get; private set; }

        public WebApplication Cloud { get; private set; }

        /// <summary>The account made by StartLoggedInAsync, with its tokens.</summary>
        public ApiAccount Account { get; private set; }

        /// <summary>Starts the app once prepare (run with the cloud up) is done, and waits for its first page.</summary>
        public static async Task<RunningApp> StartAsync(Func<RunningApp, Task> prepare = null)
        {
            var app = new RunningApp { _DataDir = Path.Combine(Path.GetTempPath(), "zalravel-" + Guid.NewGuid().ToString("N")) };
            Environment.SetEnvironmentVariable("ZALRAVEL_DATA_DIR", app._DataDir);
            app.Cloud = await CloudStandIn.StartAsync("http://127.0.0.1:0");
            Environment.SetEnvironmentVariable("ZALRAVEL_CLOUD_URL", app.Cloud.Urls.First());
            Dialogs.Clear();
            if (prepare != null)
                await prepare(app);
            app.Host = ActivityHost.Start<MainActivity>();
            await app.WaitForPage<Page>(p => p is UserLoginPage || p is MainDetailPage);
            return app;
        }

        /// <summary>Starts the app with an account in the cloud whose tokens are saved, as after an earlier log-in.</summary>
        public static Task<RunningApp> StartLoggedInAsync(Func<RunningApp, Task> prepare = null) => StartAsync(async app =>
        {
            await app.CreateAccountAsync(Email, Password);
            if (!Forms.IsInitialized)
                Forms.Init(Android.App.Application.Context, null); // PrefService names its store after Device.RuntimePlatform
            var prefs = new PrefService();
            prefs.Set<API_LOGIN_TOKEN_ID>(app.Account.idToken);
            prefs.Set<API_LOGIN_TOKEN_REF>(app.Account.refreshToken);
            prefs.Set<API_LOGIN_TOKEN_I>(app.Account.token);
            if (prepare != null)
                await prepare(app);
        });

        /// <summary>Makes an account in the cloud and logs it in there (not in the app).</summary>
        public async Task<ApiAccount> CreateAccountAsync(string email, string password)
        {
            var account = new ApiAccount { email = email, password = password };
            await Manager.Instance.CreateAccountAsyncGalrelia(CoreApp.Customer, account, "");
            return Account = await Manager.Instance.LoginGalreliaThermoAsync(CoreApp.Customer, new ApiAccount { email = email, password = password });
        }

        /// <summary>Associates a device to the account in the Galrelia cloud, named and in a home, as a finished pairing leaves it.</summary>
        public async Task<ApiGateway> AddDeviceAsync(e_DevId type, string mac, byte number, string name, string home, ApiAccount account = null)
        {
            account = account ?? Account;
            var gateway = new ApiGateway { mac_address = mac, type = type, number = number, name = name };
            await Manager.Instance.CreateGatewayAsyncGalrelia(gateway, account.idToken, account.refreshToken);
            gateway.group = home;
            gateway.timezone = ApiConstants.API_DEFAULT_TIMEZONE;
            return await Manager.Instance.EditGatewayAsyncGalrelia(gateway, account.idToken, account.refreshToken);
        }

        /// <summary>The page on top of the detail navigation stack.</summary>
        public Page CurrentPage => OnMain(() => ((Xamarin.Forms.Application.Current?.MainPage as FlyoutPage)?.Detail as NavigationPage)?.CurrentPage);

        public T OnMain<T>(Func<T> func) => Host.Invoke(func);

        public void OnMain(Action action) => Host.Invoke(() => { action(); return 0; });

        /// <summary>Does what a tap on a view bound to the command does.</summary>
        public void Tap(ICommand command, object parameter = null) => OnMain(() => command.Execute(parameter));

        /// <summary>Waits until the condition holds, checked on the main thread.</summary>
        public async Task WaitUntil(Func<bool> condition, string what, int seconds = 15)
        {
            for (var until = DateTime.UtcNow.AddSeconds(seconds); !OnMain(condition);)
            {
                Assert.Null(Host.Crash);
                Assert.True(DateTime.UtcNow < until, "Timed out waiting for " + what);
                await Task.Delay(50);
            }
        }

        /// <summary>Waits until the current page is a TPage (that meets the condition) and returns it.</summary>
        public async Task<TPage> WaitForPage<TPage>(Func<TPage, bool> condition = null, int seconds = 15) where TPage : Page
        {
            await WaitUntil(() => CurrentPage is TPage page && (condition == null || condition(page)), typeof(TPage).Name, seconds);
            return (TPage)CurrentPage;
        }

        /// <summary>The view model of the page on top, once that page is a TPage.</summary>
        public async Task<TViewModel> WaitForViewModel<TPage, TViewModel>() where TPage : Page where TViewModel : class
            => (TViewModel)(await WaitForPage<TPage>(p => p.BindingContext is TViewModel)).BindingContext;

        /// <summary>The next dialog the app shows (an alert or action sheet), waiting for it.</summary>
        public ShownDialog NextDialog(int seconds = 15)
        {
            var dialog = Dialogs.Next(TimeSpan.FromSeconds(seconds));
            Assert.True(dialog != null, "No dialog was shown");
            return dialog;
        }

        public async ValueTask DisposeAsync()
        {
            var crash = Host?.Crash;
            Host?.Stop();
            await Cloud.DisposeAsync();
            try { Directory.Delete(_DataDir, true); } catch (IOException) { }
            Assert.Null(crash);
        }
    }

    /// <summary>What the browser and mail stand-ins were asked to open (they trace each request).</summary>
    internal sealed class Launched : System.Diagnostics.TraceListener
    {
        private readonly System.Collections.Concurrent.BlockingCollection<string> _Lines = new System.Collections.Concurrent.BlockingCollection<string>();

        public Launched() => System.Diagnostics.Trace.Listeners.Add(this);

        public override void Write(string message) { }

        public override void WriteLine(string message) => _Lines.Add(message);

        public Task<string> Next(string from) => Task.Run(() =>
        {
            while (_Lines.TryTake(out var line, TimeSpan.FromSeconds(15)))
                if (line.StartsWith(from))
                    return line;
            throw new TimeoutException("Nothing from " + from);
        });

        protected override void Dispose(bool disposing)
        {
            System.Diagnostics.Trace.Listeners.Remove(this);
            base.Dispose(disposing);
        }
    }
}
