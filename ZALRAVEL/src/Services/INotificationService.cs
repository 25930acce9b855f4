/*
 * Notification contract with an init call and a badge count refresh.
 */
namespace ZALRAVEL.Services
{
    public interface INotificationService
    {
        void Init();
        void RefreshBadgeNumber(int badge);
    }
}
