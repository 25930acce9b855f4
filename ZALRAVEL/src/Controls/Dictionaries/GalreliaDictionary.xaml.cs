/*
 * Backs a resource dictionary compiled from its paired XAML markup.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Syncfusion.SfChart.XForms;

namespace ZALRAVEL.Controls.Dictionaries
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class GalreliaDictionary : ResourceDictionary
	{
		public GalreliaDictionary()
		{
			// Loads the resources declared in the XAML into this dictionary.
			InitializeComponent();
		}
	}
}
