/*
 * Defines a resource dictionary whose entries are declared in PopupDictionary.xaml, compiled ahead
 * of time rather than parsed at runtime.
 */
using ZALRAVEL.Helpers.Utility;
using ZALRAVEL.Resx;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZALRAVEL.Controls.Dictionaries
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    [XamlFilePath("Controls\\Dictionaries\\PopupDictionary.xaml")]
    public partial class PopupDictionary: ResourceDictionary
    {
        public PopupDictionary() {
            // Loads the entries declared in the compiled XAML into this dictionary.
            InitializeComponent();
        }
    }
}
