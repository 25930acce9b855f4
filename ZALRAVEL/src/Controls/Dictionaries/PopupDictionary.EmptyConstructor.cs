/*
 * Declares a XAML-compiled resource dictionary type whose parameterless constructor adds no setup
 * of its own.
 */
using System.Runtime.CompilerServices;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
namespace ZALRAVEL.Controls.Dictionaries
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class PopupDictionary : ResourceDictionary
	{
		/// <summary>
		/// The empty body leaves construction to the base ResourceDictionary constructor.
		/// </summary>
		public PopupDictionary()
		{
		}
	}
}
