/*
 * Builds the row template for a list of plain values: each item becomes a grid holding one
 * left-aligned label that shows the item itself, styled from static resources. The lookup runs
 * inside the template factory, so a missing key throws when a row is created, not when the
 * template is built.
 */
using System.Collections.Generic;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using ApiService;
using MITEVEX.Lang;

using ZALRAVEL.Resources;
using MvvmCross.Forms.Presenters.Attributes;

namespace ZALRAVEL.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    [MvxMasterDetailPagePresentation(MvvmCross.Forms.Presenters.Attributes.MasterDetailPosition.Detail)]
    public partial class ThermostatGIWSettingsPage : ZALRAVEL.Controls.Pages.BaseContentPage
    {
        private DataTemplate CreateValueItemTemplate()
        {
            return new DataTemplate(() =>
            {
                var grid = new Grid();

                var label = new Label
                {
                    Style = (Style)FindStaticResource("LabelDefSmallStyle"),
                    TextColor = (Color)FindStaticResource("EntryTextColor"),
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.Center,
                    Margin = new Thickness(5d, 0d)
                };
                // The "." path binds to the whole item rather than to one of its properties.
                label.SetBinding(Label.TextProperty, ".");

                grid.Children.Add(label);
                return grid;
            });
        }

        private object FindStaticResource(string key)
        {
            // The page's own dictionary is checked first, so a page-level key shadows an
            // application-level key of the same name.
            if (Resources != null && Resources.TryGetValue(key, out var value))
                return value;

            if (Application.Current?.Resources != null && Application.Current.Resources.TryGetValue(key, out value))
                return value;

            throw new KeyNotFoundException($"StaticResource not found for key {key}");
        }
    }
}
