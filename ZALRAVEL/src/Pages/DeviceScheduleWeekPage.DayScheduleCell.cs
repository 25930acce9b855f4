/*
 * Builds in code the list cell for one day of a weekly schedule: a thin separator, the day name, a
 * bar of schedule blocks with marker spots over it, and a row of time labels. Day and
 * DayScheduleAbstract bind to each row's own item, while the time labels bind through
 * ScheduleContentView to its view model. Spots and time labels are placed at multiples of 0.125
 * across their layouts.
 */
using MvvmCross.Forms.Presenters.Attributes;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZALRAVEL.Pages
{
    [MvvmCross.Forms.Presenters.Attributes.MvxMasterDetailPagePresentation(MasterDetailPosition.Detail)]
    public partial class DeviceScheduleWeekPage : ZALRAVEL.Controls.Pages.BaseContentPage
    {
        /// <summary>
        /// Each call builds a new cell, so no views are shared between rows.
        /// </summary>
        private object LoadDailyScheduleDataTemplate() => CreateDayScheduleCell();

        private ViewCell CreateDayScheduleCell()
        {
            // Rows are 1, 25, 50 and 25 units tall; zero spacing keeps the 1-unit separator row
            // directly against the day label.
            var grid = new Grid { RowSpacing = 0 };
            grid.RowDefinitions.Add(new RowDefinition { Height = 1 });
            grid.RowDefinitions.Add(new RowDefinition { Height = 25 });
            grid.RowDefinitions.Add(new RowDefinition { Height = 50 });
            grid.RowDefinitions.Add(new RowDefinition { Height = 25 });

            var separator = new BoxView
            {
                Color = (Color)FindStaticResource("AppMain005Color"),
                VerticalOptions = LayoutOptions.Fill,
                HorizontalOptions = LayoutOptions.Fill
            };
            Grid.SetRow(separator, 0);
            grid.Children.Add(separator);

            var dayLabel = new Label
            {
                Style = (Style)FindStaticResource("LabelDefStyle"),
                TextColor = (Color)FindStaticResource("TextSecondaryColor"),
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Start,
                Margin = new Thickness(20, 0)
            };
            // The dayToString converter resource turns the bound Day value into the label text.
            dayLabel.SetBinding(Label.TextProperty, new Binding("Day", converter: (IValueConverter)FindStaticResource("dayToString")));
            Grid.SetRow(dayLabel, 1);
            grid.Children.Add(dayLabel);

            var abstractFrame = new Frame
            {
                HasShadow = false,
                CornerRadius = 3,
                Margin = new Thickness(20, 0),
                Padding = new Thickness(0)
            };
            // The frame and the spot layout both sit in row 2; the spots are added later, so they
            // draw on top of the blocks.
            Grid.SetRow(abstractFrame, 2);

            var abstractLayout = new FlexLayout();
            // Each DayScheduleAbstract item becomes one view from CreateScheduleAbstractItem, laid
            // out left to right.
            abstractLayout.SetBinding(BindableLayout.ItemsSourceProperty, "DayScheduleAbstract");
            abstractLayout.Direction = FlexDirection.Row;
            BindableLayout.SetItemTemplate(abstractLayout, new DataTemplate(CreateScheduleAbstractItem));
            abstractFrame.Content = abstractLayout;
            grid.Children.Add(abstractFrame);

            var spotLayout = new AbsoluteLayout { Margin = new Thickness(20, 0) };
            Grid.SetRow(spotLayout, 2);
            // Starting at 1 and stopping at 7 gives seven markers at x = 0.125 … 0.875, the inner
            // points between eight equal segments.
            for (int i = 1; i <= 7; i++)
            {
                var spot = new BoxView
                {
                    Style = (Style)FindStaticResource("DeviceSpotStyle"),
                    Opacity = 0.2
                };
                AbsoluteLayout.SetLayoutFlags(spot, AbsoluteLayoutFlags.PositionProportional);
                AbsoluteLayout.SetLayoutBounds(spot, new Rectangle(i * 0.125, 0.5, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                spotLayout.Children.Add(spot);
            }
            grid.Children.Add(spotLayout);

            var timeLayout = new AbsoluteLayout { Margin = new Thickness(12, 0) };
            Grid.SetRow(timeLayout, 3);
            for (int i = 0; i <= 8; i++)
            {
                var timeLabel = new Label
                {
                    Style = (Style)FindStaticResource("LabelDefSmallStyle"),
                    TextColor = (Color)FindStaticResource("TextSecondaryColor")
                };
                // The path number is i * 3 written with two digits, so i = 0, 3 and 8 bind
                // Timer00, Timer09 and Timer24.
                timeLabel.SetBinding(Label.TextProperty, new Binding($"BindingContext.Timer{i * 3:00}", source: ScheduleContentView));
                // Only i = 0, 4 and 8 (Timer00, Timer12, Timer24) keep full opacity; the rest are
                // dimmed.
                if (i % 4 != 0)
                    timeLabel.Opacity = 0.2;
                AbsoluteLayout.SetLayoutFlags(timeLabel, AbsoluteLayoutFlags.PositionProportional);
                AbsoluteLayout.SetLayoutBounds(timeLabel, new Rectangle(i * 0.125, 0.1, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                // The first and last labels shift 6 units toward the centre.
                if (i == 0)
                    timeLabel.TranslationX = 6;
                else if (i == 8)
                    timeLabel.TranslationX = -6;
                timeLayout.Children.Add(timeLabel);
            }
            grid.Children.Add(timeLayout);

            return new ViewCell { View = grid };
        }
    }
}
