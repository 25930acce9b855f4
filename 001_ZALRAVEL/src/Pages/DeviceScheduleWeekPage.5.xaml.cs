using ZALRAVEL.Controls.Collection;
using ZALRAVEL.Controls.Extensions;
using ZALRAVEL.Controls.Pages;
using ZALRAVEL.Selector;
using ZALRAVEL.ViewModels.Masters;
using MvvmCross.Forms.Presenters.Attributes;
using SkiaSharp;
using Syncfusion.SfPicker.XForms;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.AndroidSpecific;
using Xamarin.Forms.Xaml;

namespace ZALRAVEL.Pages
{
    [MvxMasterDetailPagePresentation(Position = MasterDetailPosition.Detail)]
    public partial class DeviceScheduleWeekPage : BaseContentPage
    {
        private static DataTemplate CreateSlotTemplate()
        {
            // The factory runs once per item, so each slot gets its own BoxView.
            return new DataTemplate(() =>
            {
                var slot = new BoxView();
                slot.SetBinding(VisualElement.BackgroundColorProperty, "SlotColor");
                // The attached Basis only sizes the bar when its parent is a FlexLayout.
                slot.SetBinding(FlexLayout.BasisProperty, "ProportionalWidth");
                return slot;
            });
        }
    }
}
