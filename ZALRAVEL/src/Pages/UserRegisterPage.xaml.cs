/*
 * Page that MvvmCross shows in a master-detail layout's detail pane, built from its XAML markup.
 */
using MvvmCross.Forms.Presenters.Attributes;

namespace ZALRAVEL.Pages
{
    [MvxMasterDetailPagePresentation(MasterDetailPosition.Detail)]
    public partial class UserRegisterPage
    {
         
        public UserRegisterPage()
        {
            InitializeComponent();
        }
    }
}
