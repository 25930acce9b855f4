/*
 * Resource dictionary compiled from XAML; its constructor loads the resources declared in its
 * markup.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZALRAVEL.Controls.Dictionaries
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PopupDictionary : ResourceDictionary
    {
        public PopupDictionary ()
        {
            // Without this call, none of the entries declared in XAML are added.
            InitializeComponent ();
        }
    }
}
