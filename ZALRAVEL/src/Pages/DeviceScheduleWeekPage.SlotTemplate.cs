/*
 * Builds the view for one schedule slot: a BoxView whose color and flex basis bind to the item's
 * SlotColor and ProportionalWidth.
 */
using ZALRAVEL.Controls.Pages;
using MvvmCross.Forms.Presenters.Attributes;
using Xamarin.Forms;

namespace ZALRAVEL.Pages
{
    [MvxMasterDetailPagePresentation(Position = MasterDetailPosition.Detail)]
    public partial class DeviceScheduleWeekPage : BaseContentPage
    {
        /// <summary>
        /// Each call builds a fresh template and instantiates it, giving every item its own
        /// BoxView.
        /// </summary>
        private object CreateScheduleAbstractItem() => CreateSlotTemplate().CreateContent();

        private static DataTemplate CreateSlotTemplate()
        {
            return new DataTemplate(() =>
            {
                var slot = new BoxView();
                slot.SetBinding(VisualElement.BackgroundColorProperty, "SlotColor");
                // The basis only takes effect inside a FlexLayout parent.
                slot.SetBinding(FlexLayout.BasisProperty, "ProportionalWidth");
                return slot;
            });
        }
    }
}
