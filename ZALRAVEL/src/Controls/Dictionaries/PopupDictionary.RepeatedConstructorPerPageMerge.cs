/*
 * Defines a resource dictionary compiled from XAML whose resources are loaded when it is
 * constructed.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Syncfusion.SfPopupLayout.XForms;
using SkiaSharp.Views.Forms;

namespace ZALRAVEL.Controls.Dictionaries
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PopupDictionary : ResourceDictionary
    {
        public PopupDictionary()
        {
            // Fills this dictionary from its compiled XAML; without this call it stays empty.
            InitializeComponent();
        }
    }
}
