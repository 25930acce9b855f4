/*
 * Defines a resource dictionary whose entries come from its compiled XAML markup.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZALRAVEL.Controls.Dictionaries
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class PopupDictionary : ResourceDictionary
	{
		public PopupDictionary()
		{
			// Fills this dictionary with the entries declared in its XAML.
			InitializeComponent();
		}
	}
}
