/*
 * Builds the view for a tutorial overlay: a tinted background, a mirrored arrow and a translated
 * hint label. A RelativeLayout places them by fractions of the parent's size, and a root Grid
 * wraps it. The color and the label style come from dynamic resources, so they follow resource
 * changes at runtime.
 */
using ZALRAVEL.Resources;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZALRAVEL.Controls.Dictionaries {
	public partial class PopupDictionary : ResourceDictionary {
		private sealed partial class TutorialArrowTemplate {
			internal object LoadDataTemplate() {
				var background = new Grid();
				background.SetDynamicResource(VisualElement.BackgroundColorProperty, "TutorialBackgroundColor");

				// RotationY 180 mirrors the arrow horizontally, and TranslationY -45 lifts it
				// above the top of its cell.
				var arrow = new Image {
					Source = "arrow_tutorial",
					Rotation = 0d,
					RotationY = 180d,
					WidthRequest = 54d,
					Aspect = Aspect.AspectFit,
					VerticalOptions = LayoutOptions.Start,
					HorizontalOptions = LayoutOptions.Start,
					TranslationY = -45d
				};
				var arrowGrid = new Grid();
				arrowGrid.Children.Add(arrow);

				// The text is resolved once here, with no service provider, so the label keeps
				// this string afterwards.
				var hint = new Label {
					Text = (string)((IMarkupExtension)new TranslateExtension { Text = "4119" }).ProvideValue(null),
					VerticalTextAlignment = TextAlignment.Start,
					HorizontalTextAlignment = TextAlignment.End,
					TranslationY = -25d
				};
				hint.SetDynamicResource(VisualElement.StyleProperty, "LabelTutorialStyle");
				var hintGrid = new Grid();
				hintGrid.Children.Add(hint);

				var layout = new RelativeLayout();
				// Every child is offset 102 units down. With a parent height of 800, the
				// background starts at y 102 and is 800 tall. The hint starts at 800*0.08+102 =
				// 166.
				layout.Children.Add(background,
					Constraint.RelativeToParent(parent => parent.Width * 0d),
					Constraint.RelativeToParent(parent => parent.Height * 0d + 102d),
					Constraint.RelativeToParent(parent => parent.Width * 1d),
					Constraint.RelativeToParent(parent => parent.Height * 1d));
				layout.Children.Add(arrowGrid,
					Constraint.RelativeToParent(parent => parent.Width * 0.7),
					Constraint.RelativeToParent(parent => parent.Height * 0d + 102d),
					Constraint.RelativeToParent(parent => parent.Width * 0.2),
					Constraint.RelativeToParent(parent => parent.Height * 0.2));
				layout.Children.Add(hintGrid,
					Constraint.RelativeToParent(parent => parent.Width * 0.25),
					Constraint.RelativeToParent(parent => parent.Height * 0.08 + 102d),
					Constraint.RelativeToParent(parent => parent.Width * 0.45),
					Constraint.RelativeToParent(parent => parent.Height * 0.2));

				var root = new Grid();
				root.Children.Add(layout);
				return root;
			}
		}
	}
}
