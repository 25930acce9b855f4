/*
 * Builds the view tree for a tutorial overlay and returns its root as a plain object. A Grid root
 * holds one RelativeLayout, and every child of that layout is placed by constraints that scale
 * with the layout's current width and height, so the overlay adapts to any screen size. The
 * children are a shaded band, two mirrored arrow images near the right edge, and a translated note
 * label. The band colour and label style are read from Application.Current.Resources, so those
 * keys must exist before the method runs.
 */
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZALRAVEL.Controls.Dictionaries
{
    public partial class PopupDictionary : ResourceDictionary

    {
        private sealed partial class TutorialAddDeviceTemplate
        {
            /// <summary>
            /// Creates new element instances on every call and shares no state, so each returned
            /// tree can be attached independently.
            /// </summary>
            internal object LoadDataTemplate()
            {
                var Root = new Grid();
                var PopupLayout = new RelativeLayout();

                var PopupRelativeView = new Grid();
                // The resource must hold a Color, otherwise the cast throws.
                PopupRelativeView.BackgroundColor = (Color)Application.Current.Resources["TutorialBackgroundColor"];
                PopupRelativeView.SetValue(RelativeLayout.XConstraintProperty, 
                    Constraint.RelativeToParent((parent) =>
                    {
                            // Multiplying by zero pins the band's left edge to the layout's left
                            // edge.
                            return parent.Width * 0;
                    })
                );
                PopupRelativeView.SetValue(RelativeLayout.YConstraintProperty, 
                    Constraint.RelativeToParent((parent) =>
                    {
                            // The band's top sits at 30% of the layout's height.
                            return parent.Height * 0.3;
                    })
                );
                PopupRelativeView.SetValue(RelativeLayout.WidthConstraintProperty, 
                    Constraint.RelativeToParent((parent) =>
                    {
                            // The band spans the layout's full width.
                            return parent.Width * 1;
                    })
                );
                PopupRelativeView.SetValue(RelativeLayout.HeightConstraintProperty, 
                    Constraint.RelativeToParent((parent) =>
                    {
                            // The band's bottom is 0.3h + 0.7h - 104 = h - 104, so a 104-unit
                            // strip stays uncovered at the bottom. For example, with h = 800 the
                            // band runs from y 240 to y 696.
                            return parent.Height * 0.7 - 104;
                    })
                );
                ((ICollection<View>)PopupLayout.Children).Add(PopupRelativeView);


                // This box starts at 67% of the width and is 20% wide. With a width of 400 it
                // spans x 268 to 348, leaving the rightmost 13% free.
                var TutorialDescription = new Grid();
                TutorialDescription.SetValue(RelativeLayout.XConstraintProperty, 
                    Constraint.RelativeToParent((parent) =>
                    {
                            return parent.Width * 0.67;
                    })
                );
                TutorialDescription.SetValue(RelativeLayout.YConstraintProperty, 
                    Constraint.RelativeToParent((parent) =>
                    {
                            return parent.Height * 0.2;
                    })
                );
                TutorialDescription.SetValue(RelativeLayout.WidthConstraintProperty, 
                    Constraint.RelativeToParent((parent) =>
                    {
                            return parent.Width * 0.2;
                    })
                );
                TutorialDescription.SetValue(RelativeLayout.HeightConstraintProperty, 
                    Constraint.RelativeToParent((parent) =>
                    {
                            return parent.Height * 0.2;
                    })
                );
                var ArrowLeft = new Image();
                ArrowLeft.SetValue(Image.SourceProperty, new ImageSourceConverter().ConvertFromInvariantString("arrow_tutorial"));
                // A -15 degree tilt combined with a 180 degree turn about the Y axis mirrors the
                // arrow horizontally.
                ArrowLeft.SetValue(VisualElement.RotationProperty, -15.0);
                ArrowLeft.SetValue(VisualElement.RotationYProperty, 180.0);
                // Only the width is requested. AspectFit scales the height to keep the image's
                // proportions.
                ArrowLeft.SetValue(VisualElement.WidthRequestProperty, 54.0);
                ArrowLeft.SetValue(Image.AspectProperty, Aspect.AspectFit);
                ArrowLeft.SetValue(View.VerticalOptionsProperty, LayoutOptions.Center);
                // The arrow hugs the right side of its box and is centred vertically within it.
                ArrowLeft.SetValue(View.HorizontalOptionsProperty, LayoutOptions.End);
                TutorialDescription.Children.Add(ArrowLeft);
                ((ICollection<View>)PopupLayout.Children).Add(TutorialDescription);

                var TutorialDailyReport = new Grid();
                TutorialDailyReport.SetValue(RelativeLayout.XConstraintProperty, 
                    Constraint.RelativeToParent((parent) =>
                    {
                            return parent.Width * 0.67;
                    })
                );
                TutorialDailyReport.SetValue(RelativeLayout.YConstraintProperty, 
                    Constraint.RelativeToParent((parent) =>
                    {
                            // The top is 0.8h - 60. With h = 800 it is 580, and with its 20%
                            // height the box ends at 740.
                            return parent.Height * 0.8 - 60;
                    })
                );
                TutorialDailyReport.SetValue(RelativeLayout.WidthConstraintProperty, 
                    Constraint.RelativeToParent((parent) =>
                    {
                            return parent.Width * 0.2;
                    })
                );
                TutorialDailyReport.SetValue(RelativeLayout.HeightConstraintProperty, 
                    Constraint.RelativeToParent((parent) =>
                    {
                            return parent.Height * 0.2;
                    })
                );
                var ArrowRight = new Image();
                ArrowRight.SetValue(Image.SourceProperty, new ImageSourceConverter().ConvertFromInvariantString("arrow_tutorial"));
                ArrowRight.SetValue(VisualElement.RotationProperty, -10.0);
                // This arrow is flipped about the X axis, upside down, unlike ArrowLeft's
                // horizontal mirror, and is tilted -10 degrees.
                ArrowRight.SetValue(VisualElement.RotationXProperty, 180.0);
                ArrowRight.SetValue(VisualElement.WidthRequestProperty, 54.0);
                ArrowRight.SetValue(Image.AspectProperty, Aspect.AspectFit);
                ArrowRight.SetValue(View.VerticalOptionsProperty, LayoutOptions.End);
                // This arrow sits in the bottom-right corner of its box.
                ArrowRight.SetValue(View.HorizontalOptionsProperty, LayoutOptions.End);
                TutorialDailyReport.Children.Add(ArrowRight);
                ((ICollection<View>)PopupLayout.Children).Add(TutorialDailyReport);

                // The note area spans 25% to 85% of the width. Its bottom is 0.4h + 0.4h - 60 =
                // 0.8h - 60, which always equals TutorialDailyReport's top. With h = 800 the note
                // area runs from y 320 to y 580.
                var NoteGrid = new Grid();
                NoteGrid.SetValue(RelativeLayout.XConstraintProperty, 
                    Constraint.RelativeToParent((parent) =>
                    {
                            return parent.Width * 0.25;
                    })
                );
                NoteGrid.SetValue(RelativeLayout.YConstraintProperty, 
                    Constraint.RelativeToParent((parent) =>
                    {
                            return parent.Height * 0.4;
                    })
                );
                NoteGrid.SetValue(RelativeLayout.WidthConstraintProperty, 
                    Constraint.RelativeToParent((parent) =>
                    {
                            return parent.Width * 0.6;
                    })
                );
                NoteGrid.SetValue(RelativeLayout.HeightConstraintProperty, 
                    Constraint.RelativeToParent((parent) =>
                    {
                            return parent.Height * 0.4 - 60;
                    })
                );
                var Note = new Label();
                // The text comes from the project's TranslateExtension with key "4120", called
                // directly with a null service provider; its result must be a string for the cast
                // to succeed.
                Note.Text = (string)((IMarkupExtension)new ZALRAVEL.Resources.TranslateExtension { Text = "4120" }).ProvideValue(null);
                // The style must be stored under this key as a Style, otherwise the lookup or the
                // cast fails.
                Note.SetValue(Label.StyleProperty, (Style)Application.Current.Resources["LabelTutorialStyle"]);
                Note.SetValue(Label.VerticalTextAlignmentProperty, TextAlignment.Center);
                // The text is right-aligned and vertically centred inside NoteGrid.
                Note.SetValue(Label.HorizontalTextAlignmentProperty, TextAlignment.End);
                NoteGrid.Children.Add(Note);
                ((ICollection<View>)PopupLayout.Children).Add(NoteGrid);

                // Children added later are drawn above earlier ones, so the shaded band stays
                // beneath the arrows and the note.
                Root.Children.Add(PopupLayout);
                return Root;
            }
        }
    }
}
