// Stand-in for Syncfusion.XForms.Border: a content view with a border description.
using Xamarin.Forms;

namespace Syncfusion.XForms.Border
{
    public class SfBorder : ContentView
    {
        public Color BorderColor { get; set; }
        public double BorderWidth { get; set; }
        public Thickness CornerRadius { get; set; }
    }
}
