/*
 * Resource dictionary whose entries are defined in its paired XAML, compiled at build time.
 */
using Syncfusion.SfChart.XForms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZALRAVEL.Controls.Dictionaries
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class JalnetroDictionary : ResourceDictionary
    {
        public JalnetroDictionary()
        {
            // Loads the XAML-defined resources; without this call the dictionary stays empty.
            InitializeComponent();
        }
    }
}
