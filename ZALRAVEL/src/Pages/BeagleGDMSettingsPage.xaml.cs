/*
 * Page shown in the detail pane of a master-detail layout, with its controls declared in XAML.
 */
using ZALRAVEL.Controls.Pages;

namespace ZALRAVEL.Pages
{
  [MvvmCross.Forms.Presenters.Attributes.MvxMasterDetailPagePresentation(MvvmCross.Forms.Presenters.Attributes.MasterDetailPosition.Detail)]
  public partial class BeagleGDMSettingsPage : BaseContentPage
  {
    public BeagleGDMSettingsPage()
    {
      // Builds the XAML-declared controls, which don't exist until this runs.
      InitializeComponent();
    }
  }
}
