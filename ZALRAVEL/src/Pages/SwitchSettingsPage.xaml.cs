/*
 * Declares a Xamarin.Forms page that MvvmCross presents in the detail pane of a master-detail
 * layout.
 */
using ZALRAVEL.Controls.Pages;
using MvvmCross.Forms.Presenters.Attributes;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZALRAVEL.Pages
{
	[MvxMasterDetailPagePresentation(MasterDetailPosition.Detail)]
	public partial class SwitchSettingsPage : BaseContentPage
	{
		public SwitchSettingsPage()
		{
			// Loads the XAML layout; named controls stay null until this runs.
			InitializeComponent();
		}
	}
}
