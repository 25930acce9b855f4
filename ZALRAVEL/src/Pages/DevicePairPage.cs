/*
 * A XAML-backed content page that MvvmCross presents in the detail pane of a master-detail layout.
 */
using ZALRAVEL.Controls.Pages;
using ZALRAVEL.Converters;
using MvvmCross.Forms.Presenters.Attributes;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZALRAVEL.Pages
{
    [MvxMasterDetailPagePresentation(MasterDetailPosition.Detail)]
    public partial class DevicePairPage : BaseContentPage
    {
        public DevicePairPage()
        {
            // Builds the controls declared in the page's XAML.
            InitializeComponent();
        }
    }
}
