namespace ZALRAVEL.Pages
{
    using Controls.Pages;
    using ViewModels.Pages;
    using MvvmCross.Forms.Presenters.Attributes;
    using Xamarin.Forms.Xaml;

    [XamlFilePath("Pages\\MainDetailPage.xaml")]
    [MvxMasterDetailPagePresentation(
        MasterDetailPosition.Detail,
        NoHistory = true)]
    public partial class MainDetailPage : BaseContentPage
    {
    }
}
