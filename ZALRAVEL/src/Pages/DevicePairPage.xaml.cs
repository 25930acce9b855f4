using ZALRAVEL.Controls.Pages;
using ZALRAVEL.Models;
using ZALRAVEL.Models.Configuration;
using MvvmCross.Forms.Presenters;
using MvvmCross.Forms.Presenters.Attributes;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZALRAVEL.Pages
{
    [MvxMasterDetailPagePresentation(MasterDetailPosition.Detail)]
    public partial class DevicePairPage : BaseContentPage
    {
    }
}
