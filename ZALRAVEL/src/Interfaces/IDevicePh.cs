/*
 * Device feature contract: checking and asynchronously enabling GPS and Bluetooth, showing toasts,
 * reading the navigation bar height, and push-notification token and badge data.
 */
using System;
using System.Threading.Tasks;

namespace ZALRAVEL.Interfaces
{
    public interface IDevicePh
    {
        bool GpsIsEnable();
        bool BtIsEnable();
        Task<bool> EnableGps();

        Task<bool> EnableBt();

        void PromptToast(string message);
        int NavigationBarHeight { get; }

        string FCMGetToken();
        Action<int> FCMBadgeInviteNumber { get; }
        string FCMNotificationId { get; set; }
    }
}
