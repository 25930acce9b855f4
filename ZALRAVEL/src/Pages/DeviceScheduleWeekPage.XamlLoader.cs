/*
 * Builds the schedule page's visual tree from the XAML tied to this page type, then binds the
 * named ScheduleContentView element to its field.
 */
using ZALRAVEL.Controls.Pages;
using ZALRAVEL.Core.Dtos;
using ZALRAVEL.ViewModels.ViewModels;
using MvvmCross.Forms.Presenters.Attributes;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZALRAVEL.Pages
{
    [MvxMasterDetailPagePresentation(MasterDetailPosition.Detail)]
    public partial class DeviceScheduleWeekPage : BaseContentPage
    {
        private void __InitComponentRuntime()
        {
            global::Xamarin.Forms.Xaml.Extensions.LoadFromXaml(this, typeof(DeviceScheduleWeekPage));
            // This must run after loading, because the named element exists only once the tree is
            // built.
            ScheduleContentView = this.FindByName<global::Xamarin.Forms.ContentView>("ScheduleContentView");
        }
    }
}
