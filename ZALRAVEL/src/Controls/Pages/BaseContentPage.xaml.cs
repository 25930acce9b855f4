/*
 * An MvvmCross content page whose compiled XAML markup loads during construction.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZALRAVEL.Controls.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BaseContentPage : MvvmCross.Forms.Views.MvxContentPage
    {
         public BaseContentPage()
        {
            // XAML-declared elements stay null until this call runs.
            InitializeComponent();
        }
    }
}
