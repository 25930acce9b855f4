/*
 * Registers popup layouts and templates in this resource dictionary under string keys, so callers
 * can fetch them by key. Eight keys each get an SfPopupLayout from CreateRoundedPopup, which puts
 * a content factory in a headerless, footerless, closeless PopupView with rounded corners.
 * Tutorial steps are stored as bare DataTemplates, each bound to a fixed step index.
 * ResourceDictionary.Add throws on a duplicate key, so InitializePopups can run only once per
 * dictionary.
 */
using System;
using Syncfusion.XForms.PopupLayout;
using Xamarin.Forms;

namespace ZALRAVEL.Controls.Dictionaries {
    public partial class PopupDictionary : ResourceDictionary {

        private void InitializePopups() {
            // The method group becomes the DataTemplate's factory, so the entry content is created
            // only when the template creates content, not at registration.
            this.Add("SetSetpointPopup", CreateRoundedPopup(this.SetTargetAndSourceSetpoint_EntryContent));
            this.Add("AddSlotPopupTemplate", CreateRoundedPopup(this.AddSlot_EntryContent));
            this.Add("EditSlotPopupTemplate", CreateRoundedPopup(this.EditSlotTemplate_EntryContent));
            this.Add("CopySchedulePopupTemplate", CreateRoundedPopup(this.CopySchedulePopup));
            this.Add("EntryGenericPopup", CreateRoundedPopup(this.EntryGeneralPopup_EntryContent));
            this.Add("InvitationPopup", CreateRoundedPopup(this.InvitationPopup));
            this.Add("BugReportPopup", CreateRoundedPopup(this.BugReportPopup));
            this.Add("DeletePopup", CreateRoundedPopup(this.DeletePopup));

            // Each lambda captures a constant index: "TutorialDevicePopup_2" calls
            // TutorialAddDevicePopup(2) whenever its template creates content. Unlike the entries
            // above, these are not wrapped in a popup layout.
            this.Add("TutorialLoginPopup_0", new DataTemplate(() => this.TutorialLoginPopup(0)));
            this.Add("TutorialHomePopup_0", new DataTemplate(() => this.TutorialHomePopup(0)));
            this.Add("TutorialDevicePopup_0", new DataTemplate(() => this.TutorialAddDevicePopup(0)));
            this.Add("TutorialDevicePopup_1", new DataTemplate(() => this.TutorialAddDevicePopup(1)));
            this.Add("TutorialDevicePopup_2", new DataTemplate(() => this.TutorialAddDevicePopup(2)));
            this.Add("TutorialDevicePopup_3", new DataTemplate(() => this.TutorialAddDevicePopup(3)));
            this.Add("TutorialSchedulePopup_0", new DataTemplate(() => this.TutorialSchedulePopup(0)));
            this.Add("TutorialSchedulePopup_1", new DataTemplate(() => this.TutorialSchedulePopup(1)));
            this.Add("TutorialSchedulePopup_2", new DataTemplate(() => this.TutorialSchedulePopup(2)));
            this.Add("TutorialDailyPopup_0", new DataTemplate(() => this.TutorialDailyPopup(0)));
            this.Add("TutorialDailyPopup_1", new DataTemplate(() => this.TutorialDailyPopup(1)));

            // Unlike CreateRoundedPopup, this view has a transparent background and a corner
            // radius of 5 instead of 26.
            var tutorialPopupView = new PopupView {
                BackgroundColor = Color.Transparent,
                ShowCloseButton = false,
                ShowHeader = false,
                ShowFooter = false,
                PopupStyle = new PopupStyle {
                    BorderThickness = 0,
                    BorderColor = Color.Transparent,
                    CornerRadius = 5
                },
                ContentTemplate = new DataTemplate(this.TutorialPopupTemplate)
            };
            this.Add("TutorialPopupTemplate", new SfPopupLayout { PopupView = tutorialPopupView });
        }

        /// <summary>
        /// A new PopupView and layout are built per call, so registered entries share no view
        /// instances.
        /// </summary>
        private static SfPopupLayout CreateRoundedPopup(Func<object> loadContent) {
            var popupView = new PopupView {
                ShowHeader = false,
                ShowFooter = false,
                ShowCloseButton = false,
                PopupStyle = new PopupStyle {
                    BorderThickness = 0,
                    BorderColor = Color.Transparent,
                    CornerRadius = 26
                },
                ContentTemplate = new DataTemplate(loadContent)
            };
            return new SfPopupLayout { PopupView = popupView };
        }
    }
}
