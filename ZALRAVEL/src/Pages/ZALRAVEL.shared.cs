/*
 * Declares a privacy page that MvvmCross presents in the detail area of a master-detail layout.
 */
using MvvmCross.Forms.Presenters.Attributes;

namespace ZALRAVEL.Pages {
    [MvxMasterDetailPagePresentation(MasterDetailPosition.Detail)]
    public partial class UserPrivacyPage : ZALRAVEL.Controls.Pages.BaseContentPage {
        public UserPrivacyPage() {
            // Builds the page's markup-defined content, so named elements exist only after this
            // call.
            InitializeComponent();
        }
    }
}
