/*
 * A compiled XAML page that MvvmCross shows in the detail area of a master-detail layout.
 */
using MvvmCross.Forms.Presenters.Attributes;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZALRAVEL.Controls.Pages;

namespace ZALRAVEL.Pages
{

    [MvxMasterDetailPagePresentation(Position = MasterDetailPosition.Detail)]
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class UserMarketingPage : BaseContentPage
    {
        /// <summary>
        /// Builds the controls declared in the page's XAML.
        /// </summary>
        public UserMarketingPage() => InitializeComponent();
    }
}
