/*
 * Defines a page that MvvmCross shows in the detail area of a master-detail layout, built from its
 * XAML markup.
 */
using MvvmCross.Forms.Presenters.Attributes;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZALRAVEL.Controls.Pages;


namespace ZALRAVEL.Pages
{
    [MvxMasterDetailPagePresentation(MasterDetailPosition.Detail)]
    public partial class DeviceWifiScanPage : BaseContentPage
    {
        public DeviceWifiScanPage()
        {
            InitializeComponent();
        }	
    }
}
