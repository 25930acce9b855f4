/*
 * Implements the shared part of the UI service: version strings, toasts and alerts on the main
 * page, network and location-permission checks, Bluetooth and GPS enabling prompts, and navigation
 * from the flyout menu. Platform work is delegated to the IDevicePh resolved from the MvvmCross
 * container. The checks and navigation helpers catch every exception and fall back to a permissive
 * result, so outside a device the checks report success. RequestBleAndLocation chains CheckStatus
 * and RequestPermissionsAsync as a task that is not awaited.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using MvvmCross;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using ZALRAVEL.Models;
using MITEVEX.Lang;
using MITEVEX.Lang.Core;
using Serilog.Core;
using Serilog;
using Xamarin.Forms.Internals;

namespace ZALRAVEL.Interfaces
{
    public class UIDialog : IUIDialog
    {
        #region COMMON

        public string DeviceVersionName()
        {
            // Android reports the version string here and the build string from DeviceBuildName;
            // other platforms swap the two.
            string ret = (Device.RuntimePlatform == "Android") ? AppInfo.VersionString : AppInfo.BuildString;

            return ret;
        }

        public string DeviceBuildName()
        {
            string ret = (Device.RuntimePlatform == "Android") ? AppInfo.BuildString : AppInfo.VersionString;

            return ret;
        }

        public void PromptToast(string message)
        {
            Mvx.IoCProvider.Resolve<IDevicePh>().PromptToast(message);
        }

        public async Task<bool> PromptDisplayAlert(AlertMessage message)
        {
            // Resolves to true for the accept button and false for cancel, shown on the current
            // main page.
            return await Application.Current.MainPage.DisplayAlert(message.Title, message.Message, message.Accept, message.Cancel);
        }

        public async Task<string> PromptActionSheet(ActionSheet action)
        {
            return await Application.Current.MainPage.DisplayActionSheet(action.Title, action.Cancel, action.Destruction, action.Buttons);
        }

        public bool CheckNetworkConnection()
        {
            try
            {
                // Returns false only when connectivity is readable and not full Internet access; a
                // failure to read it counts as connected.
                if (Xamarin.Essentials.Connectivity.NetworkAccess != NetworkAccess.Internet)
                    return false;
            }
            catch { } // since in console app will not work

            return true;
        }

        /// <summary>
        /// this true unless explicitly denied from user
        /// </summary>
        public async Task<bool> CheckPermissionsStatus()
        {
            try
            {
                // Only Android is checked, for location-when-in-use permission; other platforms
                // and any exception yield true.
                if (Device.RuntimePlatform == "Android")
                {
                    var status = await Xamarin.Essentials.Permissions.CheckStatusAsync<Xamarin.Essentials.Permissions.LocationWhenInUse>();
                    return status == Xamarin.Essentials.PermissionStatus.Granted;
                }
            }
            catch { } //since in console app will not work

            return true;
        }

        /// <summary>
        /// this false unless explicitly granted from user
        /// </summary>
        public async Task<bool> RequestPermissionsAsync()
        {
            try
            {
                if (Device.RuntimePlatform == "Android")
                {
                    var status = await Xamarin.Essentials.Permissions.CheckStatusAsync<Xamarin.Essentials.Permissions.LocationWhenInUse>();
                    // The request prompt is shown only when the permission is not already granted,
                    // so a granted state returns without prompting.
                    if (status != Xamarin.Essentials.PermissionStatus.Granted)
                    {
                        status = await Xamarin.Essentials.Permissions.RequestAsync<Xamarin.Essentials.Permissions.LocationWhenInUse>();
                    }

                    return status == Xamarin.Essentials.PermissionStatus.Granted;
                }
            }
            catch { }  // since in console app will not work

            return true;  // let you do ble from default settings
        }

        public bool RequestBleAndLocation()
        {
            try
            {
                if (Device.RuntimePlatform == "Android")
                {
                    async Task RequestBleLocation()
                    {
                        await CheckStatus();
                        await RequestPermissionsAsync();
                    }

                    // The task is started without being awaited, so the method returns true before
                    // the Bluetooth, GPS or permission prompts finish, and their outcome is not
                    // reported here.
                    MvvmCross.ViewModels.MvxNotifyTask.Create(RequestBleLocation);

                    return true;
                }
            }
            catch { }  // since in console app will not work

            return true;
        }

        public async Task OpenBrowserAsync(string url)
        {
            await Browser.OpenAsync(url);
        }

        /// <summary>
        /// called from the master menu only
        /// </summary>
        public async Task NavigateFromMaster<TViewModel>(IMvxNavigationService navigation) where TViewModel : IMvxViewModel
        {
            // Any failure in hiding the menu or navigating is swallowed, so a failed navigation
            // gives no error to the caller.
            try
            {
                // to hide hamburger
                HideMasterMenu(navigation);

                await navigation.Navigate<TViewModel>();
            }
            catch { }
        }

        /// <summary>
        /// called from the master menu only
        /// </summary>
        public async Task NavigateFromMaster<TViewModel, TParameter>(TParameter par, IMvxNavigationService navigation) where TViewModel : IMvxViewModel<TParameter> where TParameter : class
        {
            try
            {
                // to hide hamburger
                HideMasterMenu(navigation);

                await navigation.Navigate<TViewModel, TParameter>(par);
            }
            catch { }
        }

        /// <summary>
        /// will be called anyway from NavigateFromMaster, because masterpage reset itself during navigation
        /// </summary>
        public void HideMasterMenu(IMvxNavigationService navigation, string bogus = null)
        {
            try
            {
                // The flyout may be the root page or the current page of a root NavigationPage; in
                // any other layout nothing is closed.
                if (Application.Current.MainPage is FlyoutPage flyout)
                {
                    flyout.IsPresented = false;
                }
                else if (Application.Current.MainPage is NavigationPage navPage)
                {
                    var flyoutMaster = navPage.CurrentPage as FlyoutPage;
                    if (flyoutMaster != null)
                    {
                        flyoutMaster.IsPresented = false;
                    } 
                }
            }
            catch
            {
                //do nothing
            }
        }

        static async System.Threading.Tasks.Task CheckStatus()
        {
            try
            { 
                // Bluetooth is handled before GPS; for each one that is disabled, the user sees a
                // localized alert first, and enabling is requested only after the alert is
                // dismissed.
                if (!Mvx.IoCProvider.Resolve<IDevicePh>().BtIsEnable())
                {
                    await Application.Current?.MainPage?.DisplayAlert(LanguageManager.Instance[4228], LanguageManager.Instance[4250], LanguageManager.Instance[4217]);
                    await Mvx.IoCProvider.Resolve<IDevicePh>().EnableBt();
                }
                if (!Mvx.IoCProvider.Resolve<IDevicePh>().GpsIsEnable())
                {
                    await Application.Current?.MainPage?.DisplayAlert(LanguageManager.Instance[4228], LanguageManager.Instance[4251], LanguageManager.Instance[4217]);
                    await Mvx.IoCProvider.Resolve<IDevicePh>().EnableGps();
                }
            }
            catch { 
            }
        }


        #endregion
    }
}
