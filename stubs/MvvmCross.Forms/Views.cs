// Stand-in for MvvmCross.Forms views: a ContentPage that holds its view model and tells it of the page's lifecycle.
using MvvmCross.ViewModels;
using Xamarin.Forms;

namespace MvvmCross.Forms.Views
{
    public class MvxContentPage : ContentPage
    {
        /// <summary>The view model is the page's BindingContext; setting it tells the view model its view was created.</summary>
        public IMvxViewModel ViewModel
        {
            get => BindingContext as IMvxViewModel;
            set
            {
                BindingContext = value;
                value?.ViewCreated();
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            ViewModel?.ViewAppearing();
            ViewModel?.ViewAppeared();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            ViewModel?.ViewDisappearing();
            ViewModel?.ViewDisappeared();
        }
    }
}
