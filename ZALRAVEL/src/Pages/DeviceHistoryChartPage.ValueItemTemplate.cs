/*
 * Builds the row template for the page's value list: a three-column grid with an interval label, a
 * one-unit divider and a percentage value label. Text and colours bind by name to each item, and
 * colours and fonts use dynamic resources, so they follow changes to those resource keys.
 */
using ZALRAVEL.Controls.Pages;
using MvvmCross.Forms.Presenters.Attributes;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZALRAVEL.Pages
{
    [MvxMasterDetailPagePresentation(MasterDetailPosition.Detail)]
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DeviceHistoryChartPage : BaseContentPage
    {
        private static DataTemplate CreateValueItemTemplate()
        {
            // The factory lambda runs each time the template is instantiated, so every row gets
            // its own grid and labels.
            return new DataTemplate(() =>
            {
                var grid = new Grid { BackgroundColor = Color.Transparent };
                // The divider column takes 1 unit, and the star columns split the rest 3:2; at
                // width 301 that gives 180, 1 and 120.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });

                var intervalLabel = new Label
                {
                    FontSize = 12,
                    VerticalTextAlignment = TextAlignment.Center,
                    HorizontalTextAlignment = TextAlignment.Center
                };
                intervalLabel.SetBinding(Label.TextProperty, "ValueInterval");
                intervalLabel.SetDynamicResource(Label.TextColorProperty, "TextDefColor");
                intervalLabel.SetDynamicResource(Label.FontFamilyProperty, "FontRegular");
                Grid.SetColumn(intervalLabel, 0);
                grid.Children.Add(intervalLabel);

                var divider = new BoxView
                {
                    VerticalOptions = LayoutOptions.Fill,
                    HorizontalOptions = LayoutOptions.Fill
                };
                divider.SetDynamicResource(BoxView.ColorProperty, "BackgroundColor");
                Grid.SetColumn(divider, 1);
                grid.Children.Add(divider);

                var valueLabel = new Label
                {
                    FontSize = 12,
                    VerticalTextAlignment = TextAlignment.Center,
                    HorizontalTextAlignment = TextAlignment.Center
                };
                // The value is shown with at least two integer digits and one decimal place, and
                // the percent sign is literal text: 5.27 gives "05.3%" and 123.456 gives "123.5%".
                valueLabel.SetBinding(Label.TextProperty, "Value", stringFormat: "{0:00.0}%");
                valueLabel.SetDynamicResource(Label.TextColorProperty, "TextDefColor");
                valueLabel.SetDynamicResource(Label.FontFamilyProperty, "FontSemiBold");
                Grid.SetColumn(valueLabel, 2);
                grid.Children.Add(valueLabel);

                return grid;
            });
        }
    }
}
