using ZALRAVEL.Resources;
using SkiaSharp.Views.Forms;
using Syncfusion.XForms.Border;
using Syncfusion.XForms.ComboBox;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZALRAVEL.Controls.Dictionaries
{
    public partial class PopupDictionary : ResourceDictionary
    {
        private sealed partial class CopyScheduleTemplate
        {
            /// <summary>
            /// Nothing is cached, so each call yields its own controls and bindings, and each
            /// instance binds to its own context.
            /// </summary>
            internal object LoadDataTemplate()
            {
                // The unboxing cast needs the resource to hold a double; any other stored type
                // throws InvalidCastException here.
                var grid = new Grid
                {
                    HeightRequest = (double)Resource("PopupLargeHeighRequest"),
                    RowSpacing = 0
                };
                // Star heights 1, 1.5, 1.75, 4.5 and 1.25 sum to 10, so the rows get 10%, 15%,
                // 17.5%, 45% and 12.5% of the height.
                grid.RowDefinitions.Add(new RowDefinition { Height = Star(1) });
                grid.RowDefinitions.Add(new RowDefinition { Height = Star(1.5) });
                grid.RowDefinitions.Add(new RowDefinition { Height = Star(1.75) });
                grid.RowDefinitions.Add(new RowDefinition { Height = Star(4.5) });
                grid.RowDefinitions.Add(new RowDefinition { Height = Star(1.25) });

                // Title bar
                var header = new Grid { BackgroundColor = (Color)Resource("AppMain100Color") };
                Grid.SetRow(header, 0);
                header.Children.Add(new Label
                {
                    Text = Translate("4068"),
                    Style = (Style)Resource("LabelDefLargeStyle"),
                    VerticalTextAlignment = TextAlignment.Center,
                    HorizontalTextAlignment = TextAlignment.Center,
                    TranslationY = 2
                });
                grid.Children.Add(header);

                // Advice with drawn background
                var advice = new Grid { RowSpacing = 0 };
                Grid.SetRow(advice, 1);
                // The canvas and label share row 0 (four fifths); row 1 stays empty as a bottom
                // gap below the drawing.
                advice.RowDefinitions.Add(new RowDefinition { Height = Star(4) });
                advice.RowDefinitions.Add(new RowDefinition { Height = Star(1) });
                var canvas = new SKCanvasView();
                // Drawing is delegated to root's handler, so the canvas keeps a reference to root
                // for as long as it lives.
                canvas.PaintSurface += root.PopupOnCanvasViewEllipseSurface;
                Grid.SetRow(canvas, 0);
                advice.Children.Add(canvas);
                // Added after the canvas in the same cell, the label is drawn on top of the shape.
                var adviceLabel = new Label
                {
                    Style = (Style)Resource("LabelDefSmallStyle"),
                    MaxLines = 3,
                    VerticalTextAlignment = TextAlignment.Center,
                    HorizontalTextAlignment = TextAlignment.Center,
                    Margin = new Thickness(10, 0)
                };
                adviceLabel.SetBinding(Label.TextProperty, "DayCopyAdvice");
                Grid.SetRow(adviceLabel, 0);
                advice.Children.Add(adviceLabel);
                grid.Children.Add(advice);

                // Device selection
                var devices = new StackLayout { Spacing = 3, Margin = new Thickness(20, 0) };
                Grid.SetRow(devices, 2);
                devices.Children.Add(new Label
                {
                    Text = Translate("4188"),
                    Style = (Style)Resource("LabelDefStyle"),
                    TextColor = (Color)Resource("TextSecondaryColor"),
                    Margin = new Thickness(5, 0)
                });
                var border = new SfBorder
                {
                    BorderColor = (Color)Resource("EntryBorderColor"),
                    BorderWidth = 1,
                    CornerRadius = new Thickness(6)
                };
                border.SetValue(SfBorder.BackgroundColorProperty, Color.Transparent);
                var comboBox = new SfComboBox
                {
                    DisplayMemberPath = "Name",
                    Style = (Style)Resource("sfComboBoxFixedStyle")
                };
                comboBox.SetBinding(SfComboBox.DataSourceProperty, "DevicesList");
                // TwoWay, so a pick in the combo box is written back to DeviceSelected.
                comboBox.SetBinding(SfComboBox.SelectedItemProperty, "DeviceSelected", BindingMode.TwoWay);
                // Items use DeviceNameItemTemplate with the same root, so their resources resolve
                // in the same order.
                comboBox.ItemTemplate = new DataTemplate(new DeviceNameItemTemplate { root = root }.LoadDataTemplate);
                border.Content = comboBox;
                devices.Children.Add(border);
                grid.Children.Add(devices);

                // Day tiles
                var days = new Grid { RowSpacing = 12, ColumnSpacing = 12, Margin = new Thickness(20, 5) };
                Grid.SetRow(days, 3);
                // Four equal rows by two columns: days 0–5 fill rows 0–2 in pairs and day 6 sits
                // alone in row 3.
                for (var i = 0; i < 4; i++)
                    days.RowDefinitions.Add(new RowDefinition { Height = Star(1) });
                days.ColumnDefinitions.Add(new ColumnDefinition { Width = Star(1) });
                days.ColumnDefinitions.Add(new ColumnDefinition { Width = Star(1) });
                days.Children.Add(CreateDayFrame(0, 0, 0));
                days.Children.Add(CreateDayFrame(1, 0, 1));
                days.Children.Add(CreateDayFrame(2, 1, 0));
                days.Children.Add(CreateDayFrame(3, 1, 1));
                days.Children.Add(CreateDayFrame(4, 2, 0));
                days.Children.Add(CreateDayFrame(5, 2, 1));

                // Columns 0.5/1/0.5 put the middle at half of the width; a tile gets half minus 6
                // because of the 12 spacing, so the last tile is centred and slightly wider.
                var lastDay = new Grid { ColumnSpacing = 0 };
                lastDay.ColumnDefinitions.Add(new ColumnDefinition { Width = Star(0.5) });
                lastDay.ColumnDefinitions.Add(new ColumnDefinition { Width = Star(1) });
                lastDay.ColumnDefinitions.Add(new ColumnDefinition { Width = Star(0.5) });
                Grid.SetRow(lastDay, 3);
                Grid.SetColumn(lastDay, 0);
                Grid.SetColumnSpan(lastDay, 2);
                // Row 0, column 1 are positions inside lastDay, not in the days grid.
                lastDay.Children.Add(CreateDayFrame(6, 0, 1));
                days.Children.Add(lastDay);
                grid.Children.Add(days);

                // Confirm button
                var confirm = new Button
                {
                    Text = Translate("4008"),
                    Style = (Style)Resource("ButtonStyle"),
                    VerticalOptions = LayoutOptions.Center,
                    Margin = new Thickness(50, 5)
                };
                confirm.SetBinding(Button.CommandProperty, "ConfirmCopyCommand");
                confirm.SetBinding(VisualElement.IsEnabledProperty, "ConfirmCopyEnabled");
                // Opacity follows ConfirmCopyEnabled through the notBusyToOpacity converter,
                // alongside IsEnabled.
                confirm.SetBinding(VisualElement.OpacityProperty,
                    new Binding("ConfirmCopyEnabled", converter: (IValueConverter)Resource("notBusyToOpacity")));
                Grid.SetRow(confirm, 4);
                grid.Children.Add(confirm);

                return grid;
            }

            private Frame CreateDayFrame(int day, int row, int column)
            {
                // For day 3 this gives "StrDay3", used both as the label's text path and as the
                // tap parameter path.
                var dayText = "StrDay" + day;
                var frame = new Frame
                {
                    BackgroundColor = (Color)Resource("AppMain100Color"),
                    HasShadow = false,
                    CornerRadius = 8f,
                    Margin = new Thickness(0),
                    Padding = new Thickness(0)
                };
                // The tile's opacity comes from SelectedDayN through the same converter used for
                // the confirm button.
                frame.SetBinding(VisualElement.OpacityProperty,
                    new Binding("SelectedDay" + day, converter: (IValueConverter)Resource("notBusyToOpacity")));
                Grid.SetRow(frame, row);
                Grid.SetColumn(frame, column);

                var tap = new TapGestureRecognizer();
                tap.SetBinding(TapGestureRecognizer.CommandProperty, "SelectDayCommand");
                // The parameter binds to the StrDayN value, so SelectDayCommand receives the shown
                // day text, not the index.
                tap.SetBinding(TapGestureRecognizer.CommandParameterProperty, dayText);
                frame.GestureRecognizers.Add(tap);

                var label = new Label
                {
                    Style = (Style)Resource("LabelSemiBoldStyle"),
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.Center
                };
                label.SetBinding(Label.TextProperty, dayText);
                frame.Content = label;
                return frame;
            }

            /// <summary>
            /// Entries in root win over application-wide ones with the same key.
            /// </summary>
            private object Resource(string key)
            {
                if (root.TryGetValue(key, out var value))
                    return value;
                // The indexer throws KeyNotFoundException when the key is in neither dictionary,
                // and Application.Current must already exist.
                return Application.Current.Resources[key];
            }

            private static string Translate(string key)
            {
                // ProvideValue gets a null service provider, so the extension must not depend on
                // one; the result is cast to string.
                return (string)((IMarkupExtension)new TranslateExtension { Text = key }).ProvideValue(null);
            }

            private static GridLength Star(double value)
            {
                // Proportional sizing: a star value only counts relative to its siblings' star
                // values in the same grid.
                return new GridLength(value, GridUnitType.Star);
            }
        }
    }
}
