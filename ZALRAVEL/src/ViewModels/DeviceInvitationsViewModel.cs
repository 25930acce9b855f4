/*
 * Drives a screen that lists pending device-sharing invitations held by the session service and
 * lets the user accept or decline each one. Picking an item through InvitationSelected stores it,
 * fills the popup's display strings and opens the "InvitationPopup" template. The popup's two
 * commands confirm with the user, set the invitation's accept flag and send the same response call
 * to the API. Both handlers then store the returned id token, drop the invitation from the session
 * list and, once that list is empty, navigate to the main detail view. Every handler relies on
 * _InvitationSelected having been set by a prior selection.
 */
using System;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;

using Xamarin.Forms;

using MITEVEX.Lang.Core;
using MvvmCross.Logging;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;

using ZALRAVEL.Functions;
using ZALRAVEL.Interfaces;
using ZALRAVEL.Models;
using ZALRAVEL.Services;

using ApiService;
using ApiService.Models;
using ApiService.Utility;
using MITEVEX.Utility.Core;

namespace ZALRAVEL.ViewModels
{
    public class DeviceInvitationsViewModel : BaseContentViewModel
    {
        /// <summary>
        /// Invitation most recently picked from the list; set only by the InvitationSelected setter
        /// and read by the popup and both command handlers.
        /// </summary>
        private ApiGuestInviteDetail _InvitationSelected;
        
        // constructor
        public DeviceInvitationsViewModel(
            IMvxLogProvider logProvider, IMvxNavigationService navigation, IMvxMessenger messenger,
            IPrefService prefs, IUIDialog uiDialog
            ) : base(logProvider, navigation, messenger, prefs, uiDialog, "INVITE")
        {
            // Header text comes from the language table by index, not from a literal.
            HeaderText = LanguageManager.Instance[ 4146 ];
        }

        public ObservableCollection<ApiGuestInviteDetail> InvitationItemSource 
        { 
            // The list is read straight from the session service, so entries removed there after a
            // response leave this list as well.
            get => _SessionService.Invitations;
        }

        /// <summary>
        /// Label prefixes end in ": " so the bound value can follow directly.
        /// </summary>
        public string FromToListDetail => LanguageManager.Instance[ 4156 ] + ": ";
        public string MacToListDetail => LanguageManager.Instance[ 4127 ] + ": ";

        public ApiGuestInviteDetail InvitationSelected
        {
            // The getter always returns default, so a binding reading it never sees a selection;
            // the chosen item is kept in _InvitationSelected and exposed through Invitation.
            get => default;
            set
            {
                _InvitationSelected = value;

                // A null or default assignment only clears the stored invitation and opens no
                // popup.
                if( _InvitationSelected != default )
                {
                    OpenInvitationPopup();
                    // Change notification is raised only after the popup fields are filled.
                    RaisePropertyChanged( () => InvitationSelected );
                }
            }
        }

        /// <summary>
        /// Read-only view of the stored selection for bindings that need the invitation itself.
        /// </summary>
        public ApiGuestInviteDetail Invitation => _InvitationSelected;

        #region Bindable

        /// <summary>
        /// These four strings are set only in OpenInvitationPopup, so they keep the previous
        /// invitation's values until the next selection.
        /// </summary>
        public string InvitationDevice { get; private set; }
        public string InvitationDeviceName { get; private set; }
        public string InvitationHome { get; private set; }
        public string InvitationHomeGroup { get; private set; } 

        /// <summary>
        /// Each read of these properties builds a new Command bound to the handler below.
        /// </summary>
        public ICommand AcceptInvitationCommand => new Command( AcceptInvitation );
        public ICommand DeleteInvitationCommand => new Command( DeleteInvitation );

        #endregion

        private void OpenInvitationPopup()
        {
            // The GetSafe helpers take the raw type, name and group fields of the selected
            // invitation's instance.
            InvitationDevice = ApiGuestInviteDetail.GetSafeCategory( _InvitationSelected.InviteInstance.type );
            InvitationDeviceName = ApiGuestInviteDetail.GetSafeName( _InvitationSelected.InviteInstance.name );
            InvitationHome = LanguageManager.Instance[ 4015 ] + ": ";
            InvitationHomeGroup = ApiGuestInviteDetail.GetSafeGroup( _InvitationSelected.InviteInstance.group );

            // Fields must be assigned before the template opens so the popup shows the current
            // invitation.
            OpenTemplatePopup( "InvitationPopup" );
        }

        /// <summary>
        /// async void because it runs as a command callback; exceptions are handled in the catch
        /// blocks below rather than by a caller.
        /// </summary>
        private async void AcceptInvitation()
        {
            try
            {
                // The sender ("from") is formatted into the confirmation text; a false answer
                // returns early, and the finally block still closes the popup.
                bool ret = await PromptDisplayAlert( new AlertMessage( LanguageManager.Instance[ 4228 ],
                    string.Format( LanguageManager.Instance[ 4150 ], _InvitationSelected.InviteInstance.from ),
                    LanguageManager.Instance[ 4217 ], LanguageManager.Instance[ 4252 ], false ) );

                if ( !ret )
                    return;

                ProgressIsRunning = true;
                // The accept flag is written onto the shared invitation instance before it is
                // sent; DeleteInvitation sends the same call with false.
                _InvitationSelected.InviteInstance.accept = true;

                // Both session tokens are passed; the response carries a new IdToken that is
                // stored below.
                ApiGuestInvite guest = await ApiService.Manager.Instance.RespondIotDeviceGuestAsyncGalrelia( _InvitationSelected.InviteInstance, _SessionService.GetIdToken(), _SessionService.GetRefreshToken() );
                ProgressIsRunning = false;

                // A Generic result throws, so it reaches the last catch block and its text is
                // shown in an alert.
                if ( ApiUtility.GetCallResult( guest?.result ) == e_Result.Generic )
                {
                    throw new Exception( LanguageManager.Instance[ 4004 ] );
                }
                else if ( ApiUtility.GetCallResult( guest.result ) == e_Result.Error )
                {
                    // An Error result can match more than one known error code, and each match
                    // shows its own alert before the error is logged.
                    if ( guest.error.Contains( ApiConstants.ERR_ACCEPT_DEVICE_ALREADY_SHARED ) )
                    {
                        await PromptDisplayAlert( new AlertMessage( "",
                            LanguageManager.Instance[ 4154 ],
                            LanguageManager.Instance[ 4217 ], false ) );
                    }

                    if ( guest.error.Contains( ApiConstants.ERR_ACCEPT_NOT_VALID ) )
                    {
                        await PromptDisplayAlert( new AlertMessage( LanguageManager.Instance[ 4228 ],
                            LanguageManager.Instance[ 4155 ],
                            LanguageManager.Instance[ 4217 ], false ) );
                    }

                    INVITE_E( "accept invitation ERR: " + guest.error );
                }

                // Error results are treated like Ok here, so the token is updated and the
                // invitation is removed from the session list in both cases.
                if ( ApiUtility.GetCallResult( guest.result ) == e_Result.Ok ||
                    ApiUtility.GetCallResult( guest.result ) == e_Result.Error )
                {
                    _SessionService.SetIdToken( guest.IdToken );

                    _SessionService.RemoveInvitationsSafer( _InvitationSelected.InviteInstance );
                }

                CloseTemplatePopup();

                // When no invitation is left, the app navigates to the main detail view with
                // Aggressive set to true.
                if ( _SessionService.Invitations.Count == 0 )
                    await _NavigationService.Navigate<MainDetailViewModel, AggressiveMode>( new AggressiveMode { Aggressive = true } );
            }
            catch ( SessionException expx )
            {
                // A session failure clears the progress flag and logs out so the session can be
                // refreshed.
                INVITE_E( "session error", expx );

                ProgressIsRunning = false;
                await LogoutToRefreshSession();
            }
            catch ( ApiException apix )
            {
                INVITE_E( "accept guest invitation", apix );

                ProgressIsRunning = false;
                // API failures show text built from the exception by IotUtility, not the raw
                // message.
                await PromptDisplayAlert( new AlertMessage( LanguageManager.Instance[ 4228 ],
                    IotUtility.ApiExceptionMessage( apix ),
                    LanguageManager.Instance[ 4217 ], false ) );
            }
            catch ( Exception apex )
            {
                INVITE_E( "accept guest invitation error", apex );

                ProgressIsRunning = false;
                await PromptDisplayAlert( new AlertMessage( LanguageManager.Instance[ 4228 ],
                    apex.Message,
                    LanguageManager.Instance[ 4217 ], false ) );
            }
            finally
            {
                // Runs on every exit, including the early return after the user declines, so the
                // popup is always closed.
                CloseTemplatePopup();
            }
        }

        /// <summary>
        /// Mirrors AcceptInvitation with accept set to false, but checks only the already-shared
        /// error code.
        /// </summary>
        private async void DeleteInvitation()
        {
            try
            {
                bool ret = await PromptDisplayAlert( new AlertMessage( LanguageManager.Instance[ 4228 ],
                    string.Format( LanguageManager.Instance[ 4153 ], _InvitationSelected.InviteInstance.from ),
                    LanguageManager.Instance[ 4217 ], LanguageManager.Instance[ 4252 ], false ) );

                if ( !ret )
                    return;
                
                ProgressIsRunning = true;
                _InvitationSelected.InviteInstance.accept = false;

                ApiGuestInvite guest = await ApiService.Manager.Instance.RespondIotDeviceGuestAsyncGalrelia( _InvitationSelected.InviteInstance, _SessionService.GetIdToken(), _SessionService.GetRefreshToken() );
                ProgressIsRunning = false;

                if ( ApiUtility.GetCallResult( guest?.result ) == e_Result.Generic )
                {
                    throw new Exception( LanguageManager.Instance[ 4004 ] );
                }
                else if ( ApiUtility.GetCallResult( guest.result ) == e_Result.Error )
                {
                    if ( guest.error.Contains( ApiConstants.ERR_ACCEPT_DEVICE_ALREADY_SHARED ) )
                    {
                        await PromptDisplayAlert( new AlertMessage( "",
                            LanguageManager.Instance[ 4154 ],
                            LanguageManager.Instance[ 4217 ], false ) );
                    }
                    
                    INVITE_E( "delete guest invitation ERR=" + guest.error );
                }

                if( ApiUtility.GetCallResult( guest.result ) == e_Result.Ok ||
                    ApiUtility.GetCallResult( guest.result ) == e_Result.Error )
                {
                    _SessionService.SetIdToken( guest.IdToken );

                    // Removing the invitation is keyed on the same InviteInstance object that was
                    // sent to the API.
                    _SessionService.RemoveInvitationsSafer( _InvitationSelected.InviteInstance );
                }

                CloseTemplatePopup();

                if( _SessionService.Invitations.Count == 0 )
                    await _NavigationService.Navigate<MainDetailViewModel, AggressiveMode>( new AggressiveMode { Aggressive = true } );
            }
            catch ( SessionException expx )
            {
                INVITE_E( "session error", expx );

                ProgressIsRunning = false;
                await LogoutToRefreshSession();
            }
            catch ( ApiException apix )
            {
                INVITE_E( "delete guest invitation", apix );

                ProgressIsRunning = false;
                await PromptDisplayAlert( new AlertMessage( LanguageManager.Instance[ 4228 ],
                    IotUtility.ApiExceptionMessage( apix ),
                    LanguageManager.Instance[ 4217 ], false ) );
            }
            catch ( Exception apex )
            {
                INVITE_E( "delete guest invitation error", apex );

                ProgressIsRunning = false;
                await PromptDisplayAlert( new AlertMessage( LanguageManager.Instance[ 4228 ],
                    apex.Message,
                    LanguageManager.Instance[ 4217 ], false ) );
            }
            finally
            {
                CloseTemplatePopup();
            }
        }

        #region Log

        /// <summary>
        /// CallerMemberName fills caller with the calling method, so a log from AcceptInvitation
        /// starts "AcceptInvitation: ".
        /// </summary>
        private void INVITE_W( string message, [CallerMemberName] string caller = "INVITE_W" ) => Logger.W( caller + ": " + message );
        /// <summary>
        /// Errors go to the MITEVEX.Utility.Core logger, with the optional exception passed along.
        /// </summary>
        private void INVITE_E( string message, Exception ex = null, [CallerMemberName] string caller = "INVITE_E" ) => MITEVEX.Utility.Core.Logger.E( caller + ": " + message, ex );

        #endregion
    }
}
