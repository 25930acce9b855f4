/*
 * Builds list item cells for this settings page, each a themed label bound to its item, with
 * styles looked up in page resources before application resources.
 */
using ZALRAVEL.Controls.Pages;
using MvvmCross.Forms.Presenters.Attributes;
using Xamarin.Forms;

namespace ZALRAVEL.Pages
{
	[MvxMasterDetailPagePresentation(MasterDetailPosition.Detail)]
    public partial class SwitchSettingsPage : BaseContentPage
    {
        public SwitchSettingsPage()
        {
            InitializeComponent();
        }

        private DataTemplate CreateItemTemplate()
        {
            return new DataTemplate(() =>
            {
                var grid = new Grid();
                var label = new Label();
                // The "." path binds to the item object itself, not to one of its properties.
                label.SetBinding(Label.TextProperty, ".");
                label.Style = (Style)FindResource("LabelDefSmallStyle");
                label.TextColor = (Color)FindResource("EntryTextColor");
                label.HorizontalOptions = LayoutOptions.Start;
                label.VerticalOptions = LayoutOptions.Center;
                label.Margin = new Thickness(5, 0);
                grid.Children.Add(label);
                return grid;
            });
        }

        private object FindResource(string key)
        {
            if (Resources != null && Resources.TryGetValue(key, out var value))
                return value;
            // Falls back to the application dictionary, whose indexer throws if the key is absent
            // there too.
            return Application.Current.Resources[key];
        }
    }
}
