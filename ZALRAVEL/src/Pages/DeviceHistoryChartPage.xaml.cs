using ZALRAVEL.Controls.Pages;
using ZALRAVEL.ViewModels;
using MvvmCross.Forms.Presenters.Attributes;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZALRAVEL.Pages
{
    [MvxMasterDetailPagePresentation(MasterDetailPosition.Detail)]
    public partial class DeviceHistoryChartPage : BaseContentPage
    {
        public DeviceHistoryChartPage()
        {
            // Builds the XAML layout; x:Name fields like PickerDateFrom stay null until this runs.
            InitializeComponent();
            BindableLayout.SetItemTemplate(BoilerUseList, CreateValueItemTemplate());
        }
    }
}
