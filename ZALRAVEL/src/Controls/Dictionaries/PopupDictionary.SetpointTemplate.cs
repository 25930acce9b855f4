/*
 * Builds in code the view tree for a setpoint popup. It is a three-row grid holding a drawn header
 * with a bound title, a middle block, and a confirm button. The middle block shows the value as an
 * integer part, a unit and a decimal part between up and down arrow buttons. Every text and
 * command comes from a binding path, so the binding context the returned view receives must expose
 * those property names. The arrows route their Pressed and Released events to commands through
 * behaviors made by CreateEventToCommand, and styles, sizes and images are looked up as dynamic
 * resources.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using SkiaSharp.Views.Forms;
using ZALRAVEL.Functions.Behaviors;
using ZALRAVEL.Functions.Effects;
using ZALRAVEL.Resources;

namespace ZALRAVEL.Controls.Dictionaries
{
    public partial class PopupDictionary : ResourceDictionary
    {
        private sealed partial class SetpointTemplate
        {
            /// <summary>
            /// Each call builds a new, unshared tree and returns its root grid typed as object.
            /// </summary>
            internal object LoadDataTemplate()
            {
                var popupGrid = new Grid { RowSpacing = 0d };
                // The three star rows split this height 1.5 to 3.5 to 1, with zero spacing taking
                // nothing away, so a height of 300 gives rows of 75, 175 and 50.
                popupGrid.SetDynamicResource(VisualElement.HeightRequestProperty, "PopupSmallHeighRequest");
                popupGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1.5, GridUnitType.Star) });
                popupGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(3.5, GridUnitType.Star) });
                popupGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

                // Header with the drawn background and the title
                var headerGrid = new Grid();
                Grid.SetRow(headerGrid, 0);

                var canvasView = new SKCanvasView();
                // The canvas is added before the title, so the title is drawn on top of it, and
                // each paint of its surface is handled by a handler taken from root.
                canvasView.PaintSurface += root.PopupOnCanvasViewEllipseSurface;
                headerGrid.Children.Add(canvasView);

                // The title is centred in the header, then shifted up 5 units.
                var titleLabel = new Label
                {
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.Center,
                    TranslationY = -5d
                };
                titleLabel.SetBinding(Label.TextProperty, "PopupTitle");
                titleLabel.SetDynamicResource(VisualElement.StyleProperty, "LabelDefLargeStyle");
                headerGrid.Children.Add(titleLabel);

                popupGrid.Children.Add(headerGrid);

                // Value with the arrows above and below
                var contentGrid = new Grid { RowSpacing = 0d };
                Grid.SetRow(contentGrid, 1);
                contentGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                // The value row has a fixed height of 74, and each arrow row takes half of what is
                // left, so a middle row of 175 gives arrow rows of 50.5.
                contentGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(74) });
                contentGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

                var upButton = new ImageButton
                {
                    Aspect = Aspect.AspectFit,
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.Center,
                    Margin = new Thickness(4d)
                };
                upButton.SetDynamicResource(ImageButton.SourceProperty, "ImageDirUpPopup");
                Grid.SetRow(upButton, 0);
                // Press and release go to separate commands, so the bound object is told both when
                // a press starts and when it ends, not just that a tap happened.
                upButton.Behaviors.Add(CreateEventToCommand("Pressed", "PressedUpArrowCommand"));
                upButton.Behaviors.Add(CreateEventToCommand("Released", "ReleasedUpArrowCommand"));
                upButton.Effects.Add(new BackgroundEffect());
                contentGrid.Children.Add(upButton);

                var valueGrid = new Grid { ColumnSpacing = 3d };
                Grid.SetRow(valueGrid, 1);
                // The width splits 4 to 3 between the integer and the unit-and-decimal stack, with
                // 3 units of spacing between them.
                valueGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4, GridUnitType.Star) });
                valueGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
                valueGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(74) });

                // The integer is right-aligned so it sits against the left-aligned unit and
                // decimal, and its vertical offset differs per platform, 0 on iOS and -8 on
                // Android.
                var integerLabel = new Label
                {
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.End,
                    TranslationY = new OnPlatform<double> { iOS = 0d, Android = -8d }
                };
                integerLabel.SetBinding(Label.TextProperty, "SetpointIntegerValue");
                integerLabel.SetDynamicResource(VisualElement.StyleProperty, "LabelSemiBoldStyle");
                integerLabel.SetDynamicResource(Label.FontSizeProperty, "FontSizeXXXLarge");
                integerLabel.SetDynamicResource(Label.TextColorProperty, "TextSecondaryColor");
                Grid.SetColumn(integerLabel, 0);
                valueGrid.Children.Add(integerLabel);

                // Two equal rows stack the unit above the decimal part, and both labels sit at the
                // bottom of their row.
                var unitGrid = new Grid { RowSpacing = 0d };
                Grid.SetColumn(unitGrid, 1);
                unitGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                unitGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

                var unitLabel = new Label
                {
                    VerticalOptions = LayoutOptions.End,
                    HorizontalOptions = LayoutOptions.Start
                };
                unitLabel.SetBinding(Label.TextProperty, "ValueMeasureUnit");
                unitLabel.SetDynamicResource(VisualElement.StyleProperty, "LabelSemiBoldStyle");
                unitLabel.SetDynamicResource(Label.FontSizeProperty, "FontSizeXLarge");
                unitLabel.SetDynamicResource(Label.TextColorProperty, "TextSecondaryColor");
                Grid.SetRow(unitLabel, 0);
                unitGrid.Children.Add(unitLabel);

                // The decimal part uses the same platform-dependent lift as the integer, -6 on iOS
                // and -8 on Android, to line up with the larger digits.
                var decimalLabel = new Label
                {
                    VerticalOptions = LayoutOptions.End,
                    HorizontalOptions = LayoutOptions.Start,
                    TranslationY = new OnPlatform<double> { iOS = -6d, Android = -8d }
                };
                decimalLabel.SetBinding(Label.TextProperty, "SetpointDecimalValue");
                decimalLabel.SetDynamicResource(VisualElement.StyleProperty, "LabelSemiBoldStyle");
                decimalLabel.SetDynamicResource(Label.FontSizeProperty, "FontSizeXLarge");
                decimalLabel.SetDynamicResource(Label.TextColorProperty, "TextSecondaryColor");
                Grid.SetRow(decimalLabel, 1);
                unitGrid.Children.Add(decimalLabel);

                valueGrid.Children.Add(unitGrid);
                contentGrid.Children.Add(valueGrid);

                var downButton = new ImageButton
                {
                    RotationX = 180d,
                    Aspect = Aspect.AspectFit,
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.Center,
                    Margin = new Thickness(4d)
                };
                // The down arrow reuses the up image, and RotationX of 180 flips it about the
                // horizontal axis so it points downward.
                downButton.SetDynamicResource(ImageButton.SourceProperty, "ImageDirUpPopup");
                Grid.SetRow(downButton, 2);
                downButton.Behaviors.Add(CreateEventToCommand("Pressed", "PressedDownArrowCommand"));
                downButton.Behaviors.Add(CreateEventToCommand("Released", "ReleasedDownArrowCommand"));
                downButton.Effects.Add(new BackgroundEffect());
                contentGrid.Children.Add(downButton);

                popupGrid.Children.Add(contentGrid);

                // Confirmation
                var confirmButton = new Button
                {
                    Text = (string)new TranslateExtension { Text = "4008" }.ProvideValue(null),
                    VerticalOptions = LayoutOptions.Center,
                    Margin = new Thickness(50d, 5d)
                };
                // Unlike the arrows, the confirm action uses the Button's own Command, which fires
                // on a completed click.
                confirmButton.SetBinding(Button.CommandProperty, "ConfirmSetpointCommand");
                confirmButton.SetDynamicResource(VisualElement.StyleProperty, "ButtonStyle");
                Grid.SetRow(confirmButton, 2);
                popupGrid.Children.Add(confirmButton);

                return popupGrid;
            }

            /// <summary>
            /// The event name is stored as a fixed value, while Command is a binding to the given
            /// path, so the command is looked up on whatever object the behavior is bound to.
            /// </summary>
            private static EventToCommand CreateEventToCommand(string eventName, string commandPath)
            {
                var eventToCommand = new EventToCommand();
                eventToCommand.SetValue(EventToCommand.EventNameProperty, eventName);
                eventToCommand.SetBinding(EventToCommand.CommandProperty, commandPath);
                return eventToCommand;
            }
        }
    }
}
