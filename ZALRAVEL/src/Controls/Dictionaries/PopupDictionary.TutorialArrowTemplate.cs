/*
 * Builds, in code, the visual tree for a tutorial overlay: a full-size tinted background, a
 * translated hint label and a tilted arrow image, each placed by fractions of the overlay's size.
 * Colour and label style come from the application's resource dictionary, so those keys must exist
 * before the template loads.
 */
using ZALRAVEL.Functions.Behaviors;
using ZALRAVEL.Functions.Effects;
using ZALRAVEL.Functions.TemplateSelector;
using ZALRAVEL.Resources;
using Syncfusion.SfRotator.XForms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZALRAVEL.Controls.Dictionaries
{
    public partial class PopupDictionary : ResourceDictionary
    {
        private sealed partial class TutorialArrowTemplate
        {
            /// <summary>
            /// Each call creates new view instances, so every item using the template gets its own
            /// tree.
            /// </summary>
            internal object LoadDataTemplate()
            {
                var background = new Grid
                {
                    BackgroundColor = (Color)Application.Current.Resources["TutorialBackgroundColor"]
                };

                // The text comes from calling ProvideValue on a TranslateExtension in code,
                // passing null as the service provider, instead of using it from XAML.
                var hintLabel = new Label
                {
                    Text = (string)((IMarkupExtension)new TranslateExtension { Text = "4121" }).ProvideValue(null),
                    Style = (Style)Application.Current.Resources["LabelTutorialStyle"],
                    VerticalTextAlignment = TextAlignment.Start,
                    HorizontalTextAlignment = TextAlignment.End
                };
                var hintGrid = new Grid();
                hintGrid.Children.Add(hintLabel);

                // RotationY 180 mirrors the arrow and Rotation -70 then tilts it; AspectFit keeps
                // its proportions within the 54-unit width.
                var arrowImage = new Image
                {
                    Source = "arrow_tutorial",
                    Rotation = -70d,
                    RotationY = 180d,
                    WidthRequest = 54d,
                    Aspect = Aspect.AspectFit,
                    VerticalOptions = LayoutOptions.Start,
                    HorizontalOptions = LayoutOptions.End
                };
                var arrowGrid = new Grid();
                arrowGrid.Children.Add(arrowImage);

                var layout = new RelativeLayout();
                // Constraints are x, y, width and height as fractions of the layout; the
                // background spans everything.
                layout.Children.Add(background,
                    Constraint.RelativeToParent(parent => parent.Width * 0d),
                    Constraint.RelativeToParent(parent => parent.Height * 0d),
                    Constraint.RelativeToParent(parent => parent.Width * 1d),
                    Constraint.RelativeToParent(parent => parent.Height * 1d));
                // On a 400×800 layout the hint sits at (80, 80) and measures 180×160.
                layout.Children.Add(hintGrid,
                    Constraint.RelativeToParent(parent => parent.Width * 0.2),
                    Constraint.RelativeToParent(parent => parent.Height * 0.1),
                    Constraint.RelativeToParent(parent => parent.Width * 0.45),
                    Constraint.RelativeToParent(parent => parent.Height * 0.2));
                // The arrow spans 70–90% of the width, right of the hint, which ends at 65%.
                layout.Children.Add(arrowGrid,
                    Constraint.RelativeToParent(parent => parent.Width * 0.7),
                    Constraint.RelativeToParent(parent => parent.Height * 0d),
                    Constraint.RelativeToParent(parent => parent.Width * 0.2),
                    Constraint.RelativeToParent(parent => parent.Height * 0.2));

                var root = new Grid();
                root.Children.Add(layout);
                return root;
            }
        }
    }
}
