using ZALRAVEL.Controls.Pages;
using MvvmCross.Forms.Presenters.Attributes;
using Xamarin.Forms;

namespace ZALRAVEL.Pages
{
    [MvxMasterDetailPagePresentation(MasterDetailPosition.Detail, NoHistory = true)]
    public partial class MainDetailPage : BaseContentPage { }
}
