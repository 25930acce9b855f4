/*
 * Builds, in code, the visual tree for a device-deletion popup: a header with a painted canvas and
 * a translated title, two alternative message labels, a dissociate button and a delete button
 * stacked in a four-row grid. LoadDataTemplate creates the elements, taking styles and colours
 * from FindResource, which checks the owning root dictionary before application resources, and
 * fixed texts from Translate. Visibility, texts and commands use bindings without a source, so
 * they resolve against the BindingContext the host popup supplies, and DeleteFullEnabled decides
 * which message and buttons show.
 */
using ZALRAVEL.Resources;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZALRAVEL.Controls.Dictionaries
{
    public partial class PopupDictionary : ResourceDictionary
    {
        private sealed partial class DeleteDeviceTemplate
        {
            /// <summary>
            /// Returns a newly built grid on each call, so element instances are not reused between
            /// calls.
            /// </summary>
            internal object LoadDataTemplate()
            {
                object result;

                var canvasView = new SKCanvasView();
                // Painting is delegated to the root dictionary's handler; the canvas only supplies
                // the surface.
                canvasView.PaintSurface += root.PopupOnCanvasViewEllipseSurface;

                var titleLabel = new Label
                {
                    Text= Translate("4087"),
                    Style= (Style)FindResource("LabelDefLargeStyle"),
                    VerticalTextAlignment= (TextAlignment)new TextAlignmentConverter().ConvertFromInvariantString("Center"),
                    HorizontalTextAlignment= (TextAlignment)new TextAlignmentConverter().ConvertFromInvariantString("Center")
                };

                // The canvas is added before the title, so the label is layered above whatever the
                // handler paints.
                var headerGrid = new Grid();
                headerGrid.Children.Add(canvasView);
                headerGrid.Children.Add(titleLabel);
                Grid.SetRow(headerGrid, 0);

                var messageLabel = new Label
                {
                    Style= (Style)FindResource("LabelDefSmallStyle"),
                    TextColor= (Color)FindResource("EntryTextColor"),
                    VerticalTextAlignment= (TextAlignment)new TextAlignmentConverter().ConvertFromInvariantString("Center"),
                    HorizontalTextAlignment= (TextAlignment)new TextAlignmentConverter().ConvertFromInvariantString("Center"),
                    Margin= (Thickness)new ThicknessTypeConverter().ConvertFromInvariantString("10")
                };
                // This label's visibility goes through the converter stored under the "not" key,
                // while fullDeleteMessageLabel binds DeleteFullEnabled directly; both show
                // DeletePopupText, so the flag only chooses which placement carries the text.
                messageLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("DeleteFullEnabled", converter: (IValueConverter)FindResource("not")));
                messageLabel.SetBinding(Label.TextProperty, "DeletePopupText");
                Grid.SetRow(messageLabel, 1);
                // Spans rows 1 and 2, whereas the full-delete label takes only row 1 and leaves
                // row 2 to the dissociate button, which shares that label's visibility binding.
                Grid.SetRowSpan(messageLabel, 2);

                var fullDeleteMessageLabel = new Label
                {
                    Style= (Style)FindResource("LabelDefSmallStyle"),
                    TextColor= (Color)FindResource("EntryTextColor"),
                    VerticalTextAlignment= (TextAlignment)new TextAlignmentConverter().ConvertFromInvariantString("Center"),
                    HorizontalTextAlignment= (TextAlignment)new TextAlignmentConverter().ConvertFromInvariantString("Center"),
                    Margin= (Thickness)new ThicknessTypeConverter().ConvertFromInvariantString("10")
                };
                fullDeleteMessageLabel.SetBinding(VisualElement.IsVisibleProperty, "DeleteFullEnabled");
                fullDeleteMessageLabel.SetBinding(Label.TextProperty, "DeletePopupText");
                Grid.SetRow(fullDeleteMessageLabel, 1);

                var dissociateButton = new Button
                {
                    Text= Translate("4175"),
                    Style= (Style)FindResource("ButtonStyle"),
                    VerticalOptions= LayoutOptions.End
                };
                dissociateButton.SetBinding(VisualElement.IsVisibleProperty, "DeleteFullEnabled");
                dissociateButton.SetBinding(Button.CommandProperty, "DissociateDeviceCommand");
                Grid.SetRow(dissociateButton, 2);

                var deleteButton = new Button
                {
                    Style= (Style)FindResource("ButtonStyle"),
                    VerticalOptions= LayoutOptions.Center
                };
                // Unlike the fixed texts, this caption comes from the binding context through
                // DeleteFullText rather than Translate, so it follows the context.
                deleteButton.SetBinding(Button.TextProperty, "DeleteFullText");
                deleteButton.SetBinding(Button.CommandProperty, "DeleteDeviceCommand");
                Grid.SetRow(deleteButton, 3);

                var grid = new Grid
                {
                    RowSpacing= 0.0,
                    HeightRequest= (double)FindResource("PopupXSmallHeighRequest"),
                    RowDefinitions= {
                        new RowDefinition
                        {
                            // Four equal star rows with no spacing split HeightRequest evenly,
                            // e.g. 200 gives 50 per row; the (double) cast above needs that
                            // resource to hold a boxed double.
                            Height= (GridLength)new GridLengthTypeConverter().ConvertFromInvariantString("1*")
                        },
                        new RowDefinition
                        {
                            Height= (GridLength)new GridLengthTypeConverter().ConvertFromInvariantString("1*")
                        },
                        new RowDefinition
                        {
                            Height= (GridLength)new GridLengthTypeConverter().ConvertFromInvariantString("1*")
                        },
                        new RowDefinition
                        {
                            Height= (GridLength)new GridLengthTypeConverter().ConvertFromInvariantString("1*")
                        }
                    }
                };
                grid.Children.Add(headerGrid);
                grid.Children.Add(messageLabel);
                grid.Children.Add(fullDeleteMessageLabel);
                grid.Children.Add(dissociateButton);
                grid.Children.Add(deleteButton);

                result = grid;

                return result;
            }

            private object FindResource(string key)
            {
                // The root dictionary is checked first, so its entries take precedence over
                // application resources with the same key; callers cast the result, so a resource
                // of another type fails at their cast.
                if (root.TryGetValue(key, out var value))
                    return value;
                return Application.Current.Resources[key];
            }

            private static string Translate(string key)
            {
                // ProvideValue receives a null service provider, so the extension must produce its
                // text without one.
                return (string)((IMarkupExtension)new TranslateExtension { Text = key }).ProvideValue(null);
            }
        }
    }
}
