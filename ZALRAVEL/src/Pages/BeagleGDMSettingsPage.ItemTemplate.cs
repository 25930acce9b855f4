/*
 * Builds the item template for this settings page's list, where each item becomes a grid holding
 * one label. The label's style and text colour come from resources, looked up on the page first
 * and then application-wide.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using MvvmCross.Forms.Presenters.Attributes;
using Xamarin.Essentials;

namespace ZALRAVEL.Pages
{
    public partial class BeagleGDMSettingsPage : Controls.Pages.BaseContentPage
    {
        private DataTemplate CreateItemTemplate()
        {
            return new DataTemplate(() =>
            {
                var label = new Label
                {
                    Style = (Style)FindStaticResource("LabelDefSmallStyle"),
                    TextColor = (Color)FindStaticResource("EntryTextColor"),
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.Center,
                    Margin = new Thickness(5d, 0d)
                };
                // Path "." binds the label text to the whole item object, not to one of its
                // properties.
                label.SetBinding(Label.TextProperty, ".");

                var grid = new Grid();
                grid.Children.Add(label);
                return grid;
            });
        }

        private object FindStaticResource(string key)
        {
            if (Resources != null && Resources.TryGetValue(key, out var value))
                return value;
            // Used only when the page's own dictionary is null or lacks the key; the application
            // dictionary's indexer throws if the key is missing there too.
            return Application.Current.Resources[key];
        }
    }
}
