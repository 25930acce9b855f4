using ZALRAVEL.Controls.Pages;
using ApiService.Models;
using MvvmCross.Forms.Presenters.Attributes;

namespace ZALRAVEL.Pages {
    [MvxMasterDetailPagePresentation(MasterDetailPosition.Detail, NoHistory = true)]
    public partial class MainDetailPage : BaseContentPage {
    }
}
