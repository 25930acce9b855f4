/*
 * Declares a Xamarin.Forms page that MvvmCross presents in the detail area of a master-detail
 * layout, with its XAML compiled at build time.
 */
using ZALRAVEL.Controls.Pages;
using MvvmCross.Forms.Presenters.Attributes;
using Xamarin.Forms.Xaml;

namespace ZALRAVEL.Pages
{
    [MvxMasterDetailPagePresentation(MasterDetailPosition.Detail)]
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MainMaintenancePage : BaseContentPage
    {
        /// <summary>
        /// InitializeComponent builds the controls declared in the companion XAML, and the
        /// constructor does nothing else.
        /// </summary>
        public MainMaintenancePage() => InitializeComponent();
    }
}
