/*
 * Declares a page that MvvmCross presents in the master pane of a master-detail layout.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using MvvmCross.Forms.Presenters.Attributes;
using ZALRAVEL.Controls.Pages;

namespace ZALRAVEL.Pages
{
    [MvxMasterDetailPagePresentation(MasterDetailPosition.Master)]
    public partial class MainMasterPage : BaseContentPage
    {
        public MainMasterPage()
        {
            // Loads the XAML-declared content; named elements exist only after this call.
            InitializeComponent();
        }
    }
}
