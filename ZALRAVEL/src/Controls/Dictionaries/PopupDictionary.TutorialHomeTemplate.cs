/*
 * Builds, in code, a tutorial overlay for the popup resource dictionary: a tinted band, a
 * translated hint and a mirrored arrow. Each piece sits in a RelativeLayout inside a root Grid and
 * is placed by fractions of the parent's size. Colors and styles come from LookupResource, which
 * checks this dictionary before the application's resources.
 */
using ZALRAVEL.Resources;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZALRAVEL.Controls.Dictionaries
{
    public partial class PopupDictionary : ResourceDictionary
    {
        /// <summary>
        /// Builds a new view tree on every call, so each caller gets its own instance.
        /// </summary>
        private object LoadTutorialTemplate()
        {
            var root = new Grid();
            var layout = new RelativeLayout();

            var background = new Grid
            {
                BackgroundColor = (Color)LookupResource("TutorialBackgroundColor")
            };
            // Constraints are x, y, width and height as fractions of the parent, so on a 1000-tall
            // parent the band spans y 300 to 1100, past the bottom edge.
            layout.Children.Add(background,
                Constraint.RelativeToParent(parent => parent.Width * 0),
                Constraint.RelativeToParent(parent => parent.Height * 0.3),
                Constraint.RelativeToParent(parent => parent.Width * 1),
                Constraint.RelativeToParent(parent => parent.Height * 0.8));

            var textGrid = new Grid();
            var hintLabel = new Label
            {
                Text = (string)new TranslateExtension { Text = "4117" }.ProvideValue(null),
                Style = (Style)LookupResource("LabelTutorialStyle"),
                VerticalTextAlignment = TextAlignment.Start,
                HorizontalTextAlignment = TextAlignment.End
            };
            textGrid.Children.Add(hintLabel);
            // The text box spans x 20% to 70%, so the right-aligned hint ends where the arrow's
            // box begins.
            layout.Children.Add(textGrid,
                Constraint.RelativeToParent(parent => parent.Width * 0.2),
                Constraint.RelativeToParent(parent => parent.Height * 0.35),
                Constraint.RelativeToParent(parent => parent.Width * 0.5),
                Constraint.RelativeToParent(parent => parent.Height * 0.2));

            var arrowGrid = new Grid();
            // RotationY of 180 mirrors the image horizontally.
            var arrow = new Image
            {
                Source = "arrow_tutorial",
                Rotation = 0,
                RotationY = 180,
                WidthRequest = 54,
                Aspect = Aspect.AspectFit,
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.Start
            };
            arrowGrid.Children.Add(arrow);
            layout.Children.Add(arrowGrid,
                Constraint.RelativeToParent(parent => parent.Width * 0.7),
                Constraint.RelativeToParent(parent => parent.Height * 0.2),
                Constraint.RelativeToParent(parent => parent.Width * 0.2),
                Constraint.RelativeToParent(parent => parent.Height * 0.2));

            root.Children.Add(layout);
            return root;
        }

        /// <summary>
        /// Local entries win over same-named application resources. When neither has the key this
        /// returns null, and the Color unboxing cast above then throws, while the Style cast yields
        /// null.
        /// </summary>
        private object LookupResource(string key)
        {
            if (TryGetValue(key, out var value))
                return value;
            if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
                return value;
            return null;
        }
    }
}
