/*
 * Builds the page's item template: each item shows as a grid holding one small label bound to the
 * item itself, styled with resources looked up on the page first and then on the application.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZALRAVEL.Pages
{
    [MvvmCross.Forms.Presenters.Attributes.MvxMasterDetailPagePresentation(MvvmCross.Forms.Presenters.Attributes.MasterDetailPosition.Detail)]
    public partial class ThermostatDTDSettingsPage : Controls.Pages.BaseContentPage
    {
        private DataTemplate CreateItemTemplate()
        {
            // The factory runs once per realised item, so every cell gets its own label and grid.
            return new DataTemplate(() =>
            {
                var label = new Label
                {
                    Style = (Style)FindStaticResource("LabelDefSmallStyle"),
                    TextColor = (Color)FindStaticResource("EntryTextColor"),
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.Center,
                    Margin = new Thickness(5, 0)
                };
                // "." binds Text to the item object itself.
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
            // Page keys win over application keys. If neither has the key, null is returned, and
            // the Color cast above needs the key to exist.
            if (Application.Current?.Resources != null && Application.Current.Resources.TryGetValue(key, out value))
                return value;
            return null;
        }
    }
}
