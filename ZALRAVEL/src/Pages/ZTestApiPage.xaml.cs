/*
 * A Xamarin.Forms page that MvvmCross presents in the detail area of a master-detail layout, with
 * its XAML compiled at build time.
 */
using ZALRAVEL.Controls.Pages;

using MvvmCross.Forms.Presenters.Attributes;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;


namespace ZALRAVEL.Pages
{
    [MvxMasterDetailPagePresentation(Position = MasterDetailPosition.Detail)]
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ZTestApiPage : BaseContentPage
    {
        public ZTestApiPage()
        {
            // Builds the page's elements from its XAML; any element named in the markup is unset
            // until this has run.
            InitializeComponent();
        }
    }
}
