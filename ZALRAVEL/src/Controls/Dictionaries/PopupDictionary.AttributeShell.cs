using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZALRAVEL.Constant;
namespace ZALRAVEL.Controls.Dictionaries
{
    [XamlFilePath("Controls\\Dictionaries\\PopupDictionary.xaml")]
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PopupDictionary : ResourceDictionary
    {
    }
}
