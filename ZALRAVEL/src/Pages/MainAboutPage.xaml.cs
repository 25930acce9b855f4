/*
 * A XAML-compiled page that MvvmCross presents in the detail area of a master-detail layout.
 */
using ZALRAVEL.Controls.Pages;
using MvvmCross.Forms.Presenters.Attributes;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZALRAVEL.Pages
{
    [MvxMasterDetailPagePresentation(MasterDetailPosition.Detail)]
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MainAboutPage : BaseContentPage
    {
        public MainAboutPage()
        {
            // Builds the page's elements from its compiled XAML markup.
            InitializeComponent();
        }

    }
}
