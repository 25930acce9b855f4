/*
 * Defines a Xamarin.Forms page that MvvmCross shows in the detail area of a master-detail layout.
 */
using MvvmCross.Forms.Presenters.Attributes;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZALRAVEL.Pages
{
    [MvxMasterDetailPagePresentation(MasterDetailPosition.Detail)]
    public partial class UserProfilePage : Controls.Pages.BaseContentPage
    {
        public UserProfilePage()
        {
            // Loads the controls declared in this page's XAML markup.
            InitializeComponent();
        }
    }
}
