/*
 * Builds a tutorial overlay that covers the bottom fifth of its parent with a background band, an
 * arrow image and a translated caption, and returns it as a Grid. Each piece is placed in a
 * RelativeLayout with constraints proportional to the parent's size, so the overlay scales with
 * screen dimensions. Colors and styles come from FindStaticResource, which searches the
 * parentValues chain before the application resources.
 */
using System.Collections.Generic;
using ZALRAVEL.Resources;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZALRAVEL.Controls.Dictionaries
{
    public partial class PopupDictionary : ResourceDictionary
    {
        private sealed partial class TutorialLoginTemplate
        {
            internal object LoadDataTemplate()
            {
                var root = new Grid();
                var layout = new RelativeLayout();

                var background = new RelativeLayout
                {
                    BackgroundColor = (Color)FindStaticResource("TutorialBackgroundColor")
                };
                // The constraints are x, y, width and height in that order: for a parent 400 wide
                // and 1000 high, the band sits at (0, 800) and measures 400 by 200.
                layout.Children.Add(background,
                    Constraint.RelativeToParent(parent => parent.Width * 0),
                    Constraint.RelativeToParent(parent => parent.Height * 0.8),
                    Constraint.RelativeToParent(parent => parent.Width * 1),
                    Constraint.RelativeToParent(parent => parent.Height * 0.2));

                var arrowGrid = new Grid();
                var arrow = new Image
                {
                    Source = "arrow_tutorial",
                    Rotation = -10,
                    RotationY = 0,
                    WidthRequest = 54,
                    Aspect = Aspect.AspectFit,
                    VerticalOptions = LayoutOptions.Start,
                    HorizontalOptions = LayoutOptions.End,
                    TranslationY = -60
                };
                arrowGrid.Children.Add(arrow);
                // The arrow's column starts at 35% of the width and is 13% wide. Its TranslationY
                // of -60 moves it upward, partly above the band.
                layout.Children.Add(arrowGrid,
                    Constraint.RelativeToParent(parent => parent.Width * 0.35),
                    Constraint.RelativeToParent(parent => parent.Height * 0.8),
                    Constraint.RelativeToParent(parent => parent.Width * 0.13),
                    Constraint.RelativeToParent(parent => parent.Height * 0.2));

                var textGrid = new Grid();
                var text = new Label
                {
                    Text = (string)((IMarkupExtension)new TranslateExtension { Text = "4114" }).ProvideValue(null),
                    Style = (Style)FindStaticResource("LabelTutorialStyle"),
                    VerticalTextAlignment = TextAlignment.Start,
                    HorizontalTextAlignment = TextAlignment.Start,
                    TranslationY = 30
                };
                textGrid.Children.Add(text);
                // The caption's column runs from 50% to 85% of the width, and TranslationY of 30
                // moves it down inside the band.
                layout.Children.Add(textGrid,
                    Constraint.RelativeToParent(parent => parent.Width * 0.5),
                    Constraint.RelativeToParent(parent => parent.Height * 0.8),
                    Constraint.RelativeToParent(parent => parent.Width * 0.35),
                    Constraint.RelativeToParent(parent => parent.Height * 0.2));

                root.Children.Add(layout);
                return root;
            }

            private object FindStaticResource(string key)
            {
                object value;
                // Entries are checked in sequence and the first match wins. A VisualElement is
                // searched through its Resources, and a ResourceDictionary is searched directly.
                foreach (var parent in parentValues)
                {
                    if (parent is VisualElement element && element.Resources.TryGetValue(key, out value))
                        return value;
                    if (parent is ResourceDictionary dictionary && dictionary.TryGetValue(key, out value))
                        return value;
                }
                // This runs only after no entry in parentValues matched, and it is skipped when
                // there is no current Application.
                if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
                    return value;
                // An unresolved key throws, so LoadDataTemplate fails instead of drawing with a
                // missing color or style.
                throw new KeyNotFoundException($"StaticResource not found for key {key}");
            }
        }
    }
}
