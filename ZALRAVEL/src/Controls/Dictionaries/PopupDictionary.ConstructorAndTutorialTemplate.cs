/*
 * Builds the popup resource dictionary: the constructor loads the markup-defined resources, runs
 * InitializePopups, and then registers a code-built "tutorialTemplate" DataTemplate. Each time the
 * template is inflated, it creates a RelativeLayout holding a two-row grid. The grid's top row
 * height, the rotator's items and its selected page are all bound to the binding context.
 */
using Xamarin.Forms;
using ZALRAVEL.Functions.Behaviors;
using ZALRAVEL.Functions.TemplateSelector;

namespace ZALRAVEL.Controls.Dictionaries
{

    public partial class PopupDictionary : ResourceDictionary
    {
        public PopupDictionary()
        {
            InitializeComponent();
            InitializePopups();

            #region TutorialTemplate

            // The factory lambda runs on every inflation, so each use gets its own layout, rotator
            // and behavior instances instead of sharing one set.
            Add("tutorialTemplate", new DataTemplate(() =>
            {
                #region Initilize: Layout
                var tutorialLayout = new RelativeLayout();

                var tutorialCommand = new EventToCommand
                {
                    EventName = "ItemTapped",
                };
                // A tap on a rotator item raises ItemTapped, which this behavior forwards to the
                // context's TutorialPopupCommand.
                tutorialCommand.SetBinding(EventToCommand.CommandProperty, new Binding("TutorialPopupCommand"));

                // With looping, swiping and autoplay off, the page changes only through the
                // selected-index binding; TutorialSelector picks each item's template.
                var tutorialRotator = new Syncfusion.SfRotator.XForms.SfRotator
                {
                    BackgroundColor = Color.Transparent,
                    EnableLooping = false,
                    EnableSwiping = false,
                    EnableAutoPlay = false,
                    DotPlacement = Syncfusion.SfRotator.XForms.DotPlacement.Default,
                    Behaviors = {
                        tutorialCommand
                    },
                    ItemTemplate = new TutorialSelector(),
                };
                tutorialRotator.SetBinding(Syncfusion.SfRotator.XForms.SfRotator.ItemsSourceProperty, new Binding("TutorialCollection"));
                // TwoWay lets the view model move to a page by setting the index and also read
                // back the rotator's current index.
                tutorialRotator.SetBinding(Syncfusion.SfRotator.XForms.SfRotator.SelectedIndexProperty, new Binding("TutorialSelectedIndex", BindingMode.TwoWay));
                // Row 1 is the star row, below the row 0 spacer whose height follows
                // ToolbarHeight.
                Grid.SetRow(tutorialRotator, 1);

                var toolbarRow = new RowDefinition();
                toolbarRow.SetBinding(RowDefinition.HeightProperty, new Binding("ToolbarHeight"));

                var tutorialGrid = new Grid
                {
                    RowSpacing = 0,
                    RowDefinitions =
                    {
                        toolbarRow,
                        new RowDefinition{Height = new GridLength(1, GridUnitType.Star)},
                    },
                    Children =
                    {
                        tutorialRotator
                    }
                };

                // The grid sits at the parent's origin with full height, and its width is 10 units
                // wider than the parent: a 360-wide parent gives a 370-wide grid.
                tutorialLayout.Children.Add(tutorialGrid, Constraint.RelativeToParent(_ => _.Width * (0)),
                    Constraint.RelativeToParent(_ => _.Height * (0)),
                    Constraint.RelativeToParent(_ => _.Width * (1) + 10),
                    Constraint.RelativeToParent(_ => _.Height * (1)));
                #endregion
                return tutorialLayout;
            }));
            #endregion
        }
    }
}
