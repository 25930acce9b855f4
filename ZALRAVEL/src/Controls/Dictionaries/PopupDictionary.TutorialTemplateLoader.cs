/*
 * Builds the tutorial overlay as a Grid wrapping a RelativeLayout, where every child is placed by
 * fractions of the layout's own width and height. Two tinted bands cover the top fifth and the
 * bottom 35%, leaving the middle band uncovered. A translated hint label and two opposing arrows
 * sit in the upper area. Colors and styles come from FindResource, which checks parentValues in
 * order and then the application's resources.
 */
using System.Collections.Generic;
using ZALRAVEL.Resources;

using SkiaSharp;
using SkiaSharp.Views.Forms;
using Syncfusion.XForms.Buttons;
using Syncfusion.XForms.ComboBox;
using Syncfusion.XForms.PopupLayout;
using Syncfusion.XForms.Border;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Syncfusion.SfRotator.XForms;
using ZALRAVEL.Functions.TemplateSelector;
using ZALRAVEL.Functions.Behaviors;
using ZALRAVEL.Functions.Effects;

namespace ZALRAVEL.Controls.Dictionaries
{
    public partial class PopupDictionary : ResourceDictionary
    {
        private sealed partial class TutorialTemplateLoader
        {
            internal object LoadDataTemplate()
            {
                Grid root = new Grid();
                RelativeLayout layout = new RelativeLayout();

                Grid topShade = new Grid
                {
                    BackgroundColor = (Color)FindResource("TutorialBackgroundColor")
                };
                // Covers 0 to 20% of the height; on a 400x800 parent that is y 0 to 160.
                layout.Children.Add(topShade,
                    WidthFactor(0d), HeightFactor(0d), WidthFactor(1d), HeightFactor(0.2));

                Grid bottomShade = new Grid
                {
                    BackgroundColor = (Color)FindResource("TutorialBackgroundColor")
                };
                // Starts at 65% and spans 35%, so it reaches the bottom edge exactly; on 800 high
                // it covers y 520 to 800.
                layout.Children.Add(bottomShade,
                    WidthFactor(0d), HeightFactor(0.65), WidthFactor(1d), HeightFactor(0.35));

                Grid hintGrid = new Grid();
                Label hintLabel = new Label
                {
                    Text = (string)((IMarkupExtension)new TranslateExtension { Text = "4116" }).ProvideValue(null),
                    Style = (Style)FindResource("LabelTutorialStyle"),
                    VerticalTextAlignment = TextAlignment.Center,
                    HorizontalTextAlignment = TextAlignment.Start
                };
                hintGrid.Children.Add(hintLabel);
                // On a 400-wide parent the hint sits at x 152, 200 wide, beside the arrows and
                // inside the top band.
                layout.Children.Add(hintGrid,
                    WidthFactor(0.38), HeightFactor(0d), WidthFactor(0.5), HeightFactor(0.2));

                Grid upperArrowGrid = new Grid();
                Image upperArrow = new Image
                {
                    Source = "direction_tutorial",
                    WidthRequest = 40d,
                    Aspect = Aspect.AspectFit,
                    VerticalOptions = LayoutOptions.End,
                    HorizontalOptions = LayoutOptions.Center
                };
                upperArrowGrid.Children.Add(upperArrow);
                layout.Children.Add(upperArrowGrid,
                    WidthFactor(0.18), HeightFactor(0d), WidthFactor(0.2), HeightFactor(0.09));

                Grid lowerArrowGrid = new Grid();
                // Same image as the upper arrow, flipped by RotationX so it points the other way.
                Image lowerArrow = new Image
                {
                    Source = "direction_tutorial",
                    RotationX = 180d,
                    WidthRequest = 40d,
                    Aspect = Aspect.AspectFit,
                    VerticalOptions = LayoutOptions.Start,
                    HorizontalOptions = LayoutOptions.Center
                };
                lowerArrowGrid.Children.Add(lowerArrow);
                // Starts at 12% of the height, leaving a 3% gap below the upper arrow, which ends
                // at 9%.
                layout.Children.Add(lowerArrowGrid,
                    WidthFactor(0.18), HeightFactor(0.12), WidthFactor(0.2), HeightFactor(0.09));

                root.Children.Add(layout);
                return root;
            }

            private static Constraint WidthFactor(double factor)
            {
                // The lambda reads parent.Width each time it runs, so positions follow the
                // parent's current size rather than a fixed number.
                return Constraint.RelativeToParent(parent => parent.Width * factor);
            }

            private static Constraint HeightFactor(double factor)
            {
                return Constraint.RelativeToParent(parent => parent.Height * factor);
            }

            private object FindResource(string key)
            {
                // Without parentValues only application resources are searched.
                if (parentValues != null)
                {
                    foreach (object parent in parentValues)
                    {
                        // Each entry may be a dictionary itself or an element carrying one; other
                        // types and elements with no Resources are skipped, and the first match
                        // wins.
                        ResourceDictionary resources = parent as ResourceDictionary ?? (parent as VisualElement)?.Resources;
                        if (resources != null && resources.TryGetValue(key, out object value))
                            return value;
                    }
                }

                if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out object appValue))
                    return appValue;

                // A missing key stops template creation here instead of returning null for a cast
                // to fail on later.
                throw new KeyNotFoundException($"StaticResource not found for key {key}");
            }
        }
    }
}
