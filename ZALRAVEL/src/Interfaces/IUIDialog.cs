/*
 * Platform dialog contract: device version strings, toasts, alerts and action sheets awaited for
 * the user's answer, network and permission checks, opening a browser, and navigation from the
 * master menu.
 */
using System.Threading.Tasks;
using ZALRAVEL.Models;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;


namespace ZALRAVEL.Interfaces
{
    public interface IUIDialog
    {
        string DeviceVersionName();

        string DeviceBuildName();
        void PromptToast(string message);

        Task<bool> PromptDisplayAlert(AlertMessage message);

        Task<string> PromptActionSheet(ActionSheet action);

        bool CheckNetworkConnection();
        Task<bool> CheckPermissionsStatus();
        Task<bool> RequestPermissionsAsync();

        bool RequestBleAndLocation();

        Task OpenBrowserAsync(string url);

        void HideMasterMenu(IMvxNavigationService navigation, string toggle = null);

        Task NavigateFromMaster<TViewModel>(IMvxNavigationService navigation) where TViewModel : IMvxViewModel;
        /// <summary>
        /// The view model must accept the parameter type, and that parameter must be a reference
        /// type.
        /// </summary>
        Task NavigateFromMaster<TViewModel, TParameter>(TParameter par, IMvxNavigationService navigation) where TViewModel : IMvxViewModel<TParameter> where TParameter : class;
    }
}
