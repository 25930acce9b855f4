/*
 * Builds a tutorial overlay in code for the schedule page and returns it as the content of a data
 * template. LoadDataTemplate places two shaded bands, an arrow and a hint label on a
 * RelativeLayout, and each position is computed from the parent's size plus two margin values.
 * Colours, margins and styles come from FindResource, which searches parentValues first and falls
 * back to the application's resources.
 */
using ZALRAVEL.Resources;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZALRAVEL.Controls.Dictionaries
{
    public partial class PopupDictionary : ResourceDictionary
    {
        private sealed partial class TutorialScheduleTemplate
        {
            internal object LoadDataTemplate()
            {
                var root = new Grid();
                var layout = new RelativeLayout();

                // The margins are read once and captured by the constraint lambdas below. The
                // unboxing casts need the resources to be stored as double values, or they throw
                // InvalidCastException.
                double topMargin = (double)FindResource("TutorialSchedulePageMargin1");
                double pageMargin = (double)FindResource("TutorialSchedulePageMargin2");

                var topShade = new Grid
                {
                    BackgroundColor = (Color)FindResource("TutorialBackgroundColor")
                };
                // The top band starts at y=0, and its height is topMargin alone because Height*0
                // adds nothing, so it does not change with the parent's height.
                layout.Children.Add(topShade,
                    Constraint.RelativeToParent(parent => parent.Width * 0d),
                    Constraint.RelativeToParent(parent => parent.Height * 0d),
                    Constraint.RelativeToParent(parent => parent.Width * 1d),
                    Constraint.RelativeToParent(parent => parent.Height * 0d + topMargin));

                var bottomShade = new Grid
                {
                    BackgroundColor = (Color)FindResource("TutorialBackgroundColor")
                };
                // The bottom band starts at pageMargin. When pageMargin is larger than topMargin,
                // the strip between them stays unshaded and the page shows through there.
                layout.Children.Add(bottomShade,
                    Constraint.RelativeToParent(parent => parent.Width * 0d),
                    Constraint.RelativeToParent(parent => parent.Height * 0d + pageMargin),
                    Constraint.RelativeToParent(parent => parent.Width * 1d),
                    Constraint.RelativeToParent(parent => parent.Height * 1d));

                var arrowContainer = new Grid();
                // For a 400x800 parent, the arrow box sits at x=280 and y=pageMargin, and it is 80
                // wide and 160 tall.
                layout.Children.Add(arrowContainer,
                    Constraint.RelativeToParent(parent => parent.Width * 0.7),
                    Constraint.RelativeToParent(parent => parent.Height * 0d + pageMargin),
                    Constraint.RelativeToParent(parent => parent.Width * 0.2),
                    Constraint.RelativeToParent(parent => parent.Height * 0.2));

                // RotationY 180 mirrors the arrow horizontally. TranslationY -45 lifts it above
                // its box's top edge so it reaches into the unshaded strip.
                var arrow = new Image
                {
                    Source = (ImageSource)new ImageSourceConverter().ConvertFromInvariantString("arrow_tutorial"),
                    Rotation = 0d,
                    RotationY = 180d,
                    WidthRequest = 54d,
                    Aspect = Aspect.AspectFit,
                    VerticalOptions = LayoutOptions.Start,
                    HorizontalOptions = LayoutOptions.Start,
                    TranslationY = -45d
                };
                arrowContainer.Children.Add(arrow);

                var hintContainer = new Grid();
                // The hint starts 8% of the parent height below pageMargin, which is 64 units for
                // an 800-high parent.
                layout.Children.Add(hintContainer,
                    Constraint.RelativeToParent(parent => parent.Width * 0.25),
                    Constraint.RelativeToParent(parent => parent.Height * 0.08 + pageMargin),
                    Constraint.RelativeToParent(parent => parent.Width * 0.45),
                    Constraint.RelativeToParent(parent => parent.Height * 0.2));

                var hint = new Label
                {
                    Text = (string)((IMarkupExtension)new TranslateExtension { Text = "4119" }).ProvideValue(null),
                    Style = (Style)FindResource("LabelTutorialStyle"),
                    VerticalTextAlignment = TextAlignment.Start,
                    HorizontalTextAlignment = TextAlignment.End,
                    TranslationY = -25d
                };
                hintContainer.Children.Add(hint);

                root.Children.Add(layout);
                return root;
            }

            private object FindResource(string key)
            {
                object resource;
                // The first dictionary or element resource that holds the key wins, so the order
                // of parentValues decides which value is used.
                foreach (object value in parentValues)
                {
                    if (value is ResourceDictionary dictionary && dictionary.TryGetValue(key, out resource))
                        return resource;
                    if (value is VisualElement element && element.Resources != null && element.Resources.TryGetValue(key, out resource))
                        return resource;
                }
                // The fallback uses the indexer rather than TryGetValue.
                return Application.Current.Resources[key];
            }
        }
    }
}
