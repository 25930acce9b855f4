/*
 * Code-behind for a compiled XAML page that MvvmCross presents in the detail pane of a
 * master-detail layout.
 */
using MvvmCross.Forms.Presenters.Attributes;
using ZALRAVEL.Controls.Pages;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZALRAVEL.Pages {
    [XamlCompilation(XamlCompilationOptions.Compile)]
    [MvxMasterDetailPagePresentation(MasterDetailPosition.Detail)]
    public partial class DeviceFindPage {
        public DeviceFindPage() {
            // Builds the controls declared in the XAML, so it must run before they are used.
            InitializeComponent();
        }
    }
}
