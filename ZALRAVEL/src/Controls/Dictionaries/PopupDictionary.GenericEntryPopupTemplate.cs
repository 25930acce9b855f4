/*
 * Builds a popup layout in code: a three-row grid with a header, a labelled text entry and a
 * confirm button. LoadDataTemplate creates the controls and sets their text, placeholder, style
 * and command through bindings. GetStaticResource supplies the styles, colors and sizes. It checks
 * root first, then the application's resources. Any missing key stops the build with an exception.
 */
using System.Collections.Generic;
using ZALRAVEL.Resources;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZALRAVEL.Controls.Dictionaries
{
    public partial class PopupDictionary : ResourceDictionary
    {
        private sealed partial class GenericEntryPopupTemplate
        {
            /// <summary>
            /// Every resource key used here must resolve, because GetStaticResource throws rather
            /// than returning null. The explicit casts also fail if a resource holds a different
            /// type.
            /// </summary>
            internal object LoadDataTemplate()
            {
                var popupGrid = new Grid();
                popupGrid.RowSpacing = 0d;
                popupGrid.HeightRequest = (double)GetStaticResource("PopupXSmallHeighRequest");
                // Star rows split the height 1:2:1 with no spacing, so a 200-unit request gives
                // rows of 50, 100 and 50.
                popupGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1d, GridUnitType.Star) });
                popupGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2d, GridUnitType.Star) });
                popupGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1d, GridUnitType.Star) });

                var headerGrid = new Grid();
                Grid.SetRow(headerGrid, 0);

                var ellipseCanvas = new SKCanvasView();
                // The canvas and title share row 0 with no row or column set. The title, added
                // later, is drawn on top of the ellipse.
                ellipseCanvas.PaintSurface += root.PopupOnCanvasViewEllipseSurface;
                headerGrid.Children.Add(ellipseCanvas);

                var titleLabel = new Label();
                titleLabel.SetBinding(Label.TextProperty, "GenericPopupTitle");
                titleLabel.Style = (Style)GetStaticResource("LabelDefLargeStyle");
                titleLabel.VerticalTextAlignment = TextAlignment.Center;
                titleLabel.HorizontalTextAlignment = TextAlignment.Center;
                headerGrid.Children.Add(titleLabel);

                popupGrid.Children.Add(headerGrid);

                var entryStack = new StackLayout();
                entryStack.Spacing = 6d;
                entryStack.VerticalOptions = LayoutOptions.Center;
                entryStack.Margin = new Thickness(20d);
                Grid.SetRow(entryStack, 1);

                var entryTitleLabel = new Label();
                entryTitleLabel.SetBinding(Label.TextProperty, "GenericPopupEntryTitle");
                entryTitleLabel.Style = (Style)GetStaticResource("LabelDefStyle");
                entryTitleLabel.TextColor = (Color)GetStaticResource("EntryTextColor");
                entryTitleLabel.HorizontalOptions = LayoutOptions.Start;
                entryTitleLabel.Margin = new Thickness(5d, 0d);
                entryStack.Children.Add(entryTitleLabel);

                var entryFrame = new Frame();
                entryFrame.Padding = new Thickness(0d);
                entryFrame.BorderColor = (Color)GetStaticResource("AppMain100Color");
                entryFrame.CornerRadius = 8f;

                var entry = new CustomEntry();
                // These paths bind against whatever BindingContext the popup later receives, so
                // that context needs properties with these exact names.
                entry.SetBinding(Entry.TextProperty, "GenericPopupEntryText");
                entry.SetBinding(Entry.PlaceholderProperty, "GenericPopupEntryPholder");
                entry.SetBinding(VisualElement.StyleProperty, "GenericPopupEntryStyle");
                var entryCornerRadius = new OnPlatform<double> { iOS = 8d, Android = 16d };
                // The OnPlatform value is converted to double for the running platform. Platforms
                // other than iOS and Android get the unset default.
                entry.SetValue(CustomEntry.CornerRadiusProperty, (double)entryCornerRadius);
                entryFrame.Content = entry;

                entryStack.Children.Add(entryFrame);
                popupGrid.Children.Add(entryStack);

                var confirmButton = new Button();
                // The button text comes from TranslateExtension with a null service provider,
                // unlike the other texts, which are bound.
                confirmButton.Text = (string)((IMarkupExtension)new TranslateExtension { Text = "4008" }).ProvideValue(null);
                confirmButton.SetBinding(Button.CommandProperty, "PopupConfirmCommand");
                confirmButton.Style = (Style)GetStaticResource("ButtonStyle");
                confirmButton.VerticalOptions = LayoutOptions.Center;
                Grid.SetRow(confirmButton, 2);
                popupGrid.Children.Add(confirmButton);

                return popupGrid;
            }

            private object GetStaticResource(string key)
            {
                // Because root is searched first, its entries shadow application-level resources
                // with the same key.
                if (root.TryGetValue(key, out object value))
                    return value;
                if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
                    return value;
                throw new KeyNotFoundException($"StaticResource not found for key {key}");
            }
        }
    }
}
