/*
 * Defines the session stages and the session contract: stop, sleep and resume calls, the gateway
 * list and invitations, storage of the identity and refresh tokens, and login state for two
 * services.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using ZALRAVEL.DataModels;
using ZALRAVEL.Models;
using ApiService.Models;

namespace ZALRAVEL.Services
{
    public enum e_SessionStage
    {
        Off,
        Disconnected,
        LoadingGateways,
        Ready
    }

    public interface ISessionService
    {
        e_SessionStage Stage { get; }

        string WarningMsg { get; }

        /// <summary>
        /// The caller's name is passed as a string along with each stop request.
        /// </summary>
        void Stop(string caller);
        void Sleep();
        void Resume();

        void StoreTopStackedViewModel(object viewModel);

        List<Gateway> Gateways { get; }

        ObservableCollection<ApiGuestInviteDetail> Invitations { get; }

        public void RemoveInvitationsSafer(ApiGuestInvite invitation);
        public void AddInvitationsSafer(ApiGuestInvite invitation);


        /// <summary>
        /// Token setters report through their bool result whether the value was stored.
        /// </summary>
        bool SetIdToken(string idToken);

        string GetIdToken();
        bool SetRefreshToken(string refreshToken);

        string GetRefreshToken();

        bool IsLogged();
        bool IsLoggedToGalrelia();


        /// <summary>
        /// This token can be set directly, while IsLoggedToMelnonex beside it is read-only.
        /// </summary>
        string MelnonexToken { get; set; }
        bool IsLoggedToMelnonex { get; }
        void Logout();
    }
}
