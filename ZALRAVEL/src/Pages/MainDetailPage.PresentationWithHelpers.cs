using ZALRAVEL.Controls.Pages;
using ZALRAVEL.Models;
using ZALRAVEL.Resources;
using MvvmCross.Forms.Presenters.Attributes;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using MITEVEX.Utility.Helpers;

namespace ZALRAVEL.Pages
{
    [MvxMasterDetailPagePresentation(MasterDetailPosition.Detail, NoHistory = true)]
    public partial class MainDetailPage : BaseContentPage
    {
    }
}
