/*
 * Builds a template that renders each bound item as a colored box, sized within a FlexLayout by
 * the item's own width value.
 */
using ZALRAVEL.Controls.Pages;
using MvvmCross.Forms.Presenters.Attributes;
using MvvmCross.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZALRAVEL.Pages
{
    [MvxMasterDetailPagePresentation(MasterDetailPosition.Detail)]
    public partial class DeviceProgramPage : BaseContentPage
    {
        private DataTemplate CreateSlotTemplate()
        {
            return new DataTemplate(() =>
            {
                var slot = new BoxView();
                slot.SetBinding(VisualElement.BackgroundColorProperty, "SlotColor");
                // The basis binding only takes effect when the box sits inside a FlexLayout.
                slot.SetBinding(FlexLayout.BasisProperty, "ProportionalWidth");
                return slot;
            });
        }
    }
}
