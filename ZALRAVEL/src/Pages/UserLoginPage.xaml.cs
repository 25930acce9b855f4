/*
 * Code-behind page that MvvmCross shows in the detail pane of a master-detail layout.
 */
using ZALRAVEL.Controls.Pages;
using MvvmCross.Forms.Presenters.Attributes;
using Xamarin.Forms;

namespace ZALRAVEL.Pages
{
	[MvxMasterDetailPagePresentation(MasterDetailPosition.Detail)]
	public partial class UserLoginPage : BaseContentPage
	{
		public UserLoginPage()
		{
			// Builds the controls declared in the page's XAML markup.
			InitializeComponent();
		}
	}
}
