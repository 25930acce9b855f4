/*
 * Builds in code a tutorial overlay view for a popup resource dictionary: a root Grid holding a
 * RelativeLayout whose children are placed and sized as fractions of the layout's width and
 * height. A nested loader keeps a reference to its owning dictionary and resolves a color and a
 * style through it, looking first in the dictionary and then in the application resources. Each
 * call to LoadDataTemplate creates a new view tree.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZALRAVEL.Resources;
namespace ZALRAVEL.Controls.Dictionaries
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PopupDictionary : ResourceDictionary
    {
        public PopupDictionary()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Returns null when the key is in neither place; the callers below cast the result
        /// directly, so a missing color key makes the unboxing cast to Color throw.
        /// </summary>
        private object FindStaticResource(string key)
        {
            if (TryGetValue(key, out var value))
                return value;
            // Application.Current is null until an application instance exists, so the fallback
            // lookup is skipped then.
            if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
                return value;
            return null;
        }

        private sealed class TutorialTemplateLoader
        {
            private readonly PopupDictionary owner;

            internal TutorialTemplateLoader(PopupDictionary owner)
            {
                this.owner = owner;
            }

            internal object LoadDataTemplate()
            {
                var root = new Grid();
                var layout = new RelativeLayout();

                var shade = new Grid
                {
                    BackgroundColor = (Color)owner.FindStaticResource("TutorialBackgroundColor")
                };
                // The shade spans the full width and the top 80% of the height; on a 400x800
                // parent it covers 400x640 at the origin.
                RelativeLayout.SetXConstraint(shade, Constraint.RelativeToParent(parent => parent.Width * 0d));
                RelativeLayout.SetYConstraint(shade, Constraint.RelativeToParent(parent => parent.Height * 0d));
                RelativeLayout.SetWidthConstraint(shade, Constraint.RelativeToParent(parent => parent.Width * 1d));
                RelativeLayout.SetHeightConstraint(shade, Constraint.RelativeToParent(parent => parent.Height * 0.8));
                layout.Children.Add(shade);

                var hintArea = new Grid();
                // On a 400x800 parent the hint area sits at x=40, y=360 and measures 160x160.
                RelativeLayout.SetXConstraint(hintArea, Constraint.RelativeToParent(parent => parent.Width * 0.1));
                RelativeLayout.SetYConstraint(hintArea, Constraint.RelativeToParent(parent => parent.Height * 0.45));
                RelativeLayout.SetWidthConstraint(hintArea, Constraint.RelativeToParent(parent => parent.Width * 0.4));
                RelativeLayout.SetHeightConstraint(hintArea, Constraint.RelativeToParent(parent => parent.Height * 0.2));

                var hint = new Label
                {
                    Text = (string)((IMarkupExtension)new TranslateExtension { Text = "4198" }).ProvideValue(null),
                    Style = (Style)owner.FindStaticResource("LabelTutorialStyle"),
                    VerticalTextAlignment = TextAlignment.Start,
                    HorizontalTextAlignment = TextAlignment.End
                };
                hintArea.Children.Add(hint);
                layout.Children.Add(hintArea);

                var arrowArea = new Grid();
                // The arrow area begins at 65% of the height, where the hint area ends (45% +
                // 20%), so the arrow sits just below the hint.
                RelativeLayout.SetXConstraint(arrowArea, Constraint.RelativeToParent(parent => parent.Width * 0.04));
                RelativeLayout.SetYConstraint(arrowArea, Constraint.RelativeToParent(parent => parent.Height * 0.65));
                RelativeLayout.SetWidthConstraint(arrowArea, Constraint.RelativeToParent(parent => parent.Width * 0.2));
                RelativeLayout.SetHeightConstraint(arrowArea, Constraint.RelativeToParent(parent => parent.Height * 0.2));

                var arrow = new Image
                {
                    Source = ImageSource.FromFile("arrow_tutorial"),
                    Rotation = -15d,
                    RotationX = 180d,
                    WidthRequest = 54d,
                    Aspect = Aspect.AspectFit,
                    VerticalOptions = LayoutOptions.End,
                    HorizontalOptions = LayoutOptions.Start
                };
                arrowArea.Children.Add(arrow);
                layout.Children.Add(arrowArea);

                root.Children.Add(layout);
                return root;
            }
        }
    }
}
