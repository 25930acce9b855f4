/*
 * Builds a name-list item template: a label bound to Name, styled with resources looked up first
 * locally, then in the application's resources.
 */
using System.Collections.Generic;
using Xamarin.Forms;

namespace ZALRAVEL.Controls.Dictionaries
{
    public partial class PopupDictionary
    {
        private DataTemplate CreateNameItemTemplate()
        {
            // The factory runs per created item, so each row gets its own grid and label.
            return new DataTemplate(() =>
            {
                var grid = new Grid();
                var label = new Label();
                label.SetBinding(Label.TextProperty, "Name");
                // A missing key throws KeyNotFoundException; a value of another type fails the
                // cast.
                label.Style = (Style)FindStaticResource("LabelDefSmallStyle");
                label.TextColor = (Color)FindStaticResource("EntryTextColor");
                label.HorizontalOptions = LayoutOptions.Start;
                label.VerticalOptions = LayoutOptions.Center;
                label.Margin = new Thickness(5, 0);
                grid.Children.Add(label);
                return grid;
            });
        }

        private object FindStaticResource(string key)
        {
            if (TryGetValue(key, out var value))
                return value;
            // A null Application.Current skips straight to the exception.
            if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
                return value;
            throw new KeyNotFoundException($"StaticResource not found for key {key}");
        }
    }
}
