/*
 * Resource dictionary whose entries are defined in its paired XAML, which is compiled at build
 * time.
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
            // Loads those XAML-defined resources into each new instance.
            InitializeComponent();
        }
    }
}
