/*
 * Builds, in code, the view for one device tile on the dashboard and returns it as an untyped
 * object. The tile is a two-row Grid whose sizes come from app resources. Row 0 is a
 * RelativeLayout that stacks a background image, state icons, gateway and count labels, and a busy
 * spinner, each placed by fractions of the row's size. Row 1 holds the device name. Every visual
 * reads from the bound item, while the tap command comes from the page's own binding context.
 */
using ZALRAVEL.Controls.Pages;
using Xamarin.Forms;

namespace ZALRAVEL.Pages
{
    public partial class MainDetailPage : BaseContentPage
    {
        /// <summary>
        /// Each call builds a fresh view tree, so no tile shares elements with another. Every
        /// Application.Current.Resources lookup through the indexer throws if the key is missing,
        /// and the direct casts throw if the stored value has another type.
        /// </summary>
        private object LoadDataTemplate()
        {
            // Fetched once and reused for every IsOpacized binding below, so all dimmed parts use
            // the same converter.
            var busyToOpacity = (IValueConverter)Application.Current.Resources["busyToOpacity"];

            var layout = new Grid() { Style = (Style)Application.Current.Resources["DashGridStyle"] };

            layout.RowDefinitions.Add(new RowDefinition() { Height = (GridLength)Application.Current.Resources["DashGridSquareHeight"] });
            layout.RowDefinitions.Add(new RowDefinition() { Height = (GridLength)Application.Current.Resources["DashGridNameHeight"] });

            var tapGesture = new TapGestureRecognizer() { NumberOfTapsRequired = 1 };
            // The binding source is the element named mainDetailPageRef, not the tile's item. This
            // routes the tap to that element's BindingContext.DeviceSelected command rather than
            // to a property of the device.
            tapGesture.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("BindingContext.DeviceSelected", source: this.FindByName<object>("mainDetailPageRef")));
            // The path "." passes the tile's whole bound item as the command parameter.
            tapGesture.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
            layout.GestureRecognizers.Add(tapGesture);

            // Children added later are drawn over earlier ones, so the background goes first and
            // the busy spinner goes last.
            var conNameRow = new RelativeLayout(); //Row0
            conNameRow.SetValue(Grid.RowProperty, 0);

            // The factors 0, 0, 1, 1 make the background span the whole row at any size.
            conNameRow.Children.Add(new Image()
            {
                Source = "dash_item_back",
                Aspect = Aspect.AspectFill
            },
                Constraint.RelativeToParent(p => p.Width * 0),
                Constraint.RelativeToParent(p => p.Height * 0),
                Constraint.RelativeToParent(p => p.Width * 1),
                Constraint.RelativeToParent(p => p.Height * 1));

            //屋处状态小图标
            var stateIcon = new Image()
            {
                Aspect = Aspect.AspectFit,
                VerticalOptions = LayoutOptions.Fill,
                HorizontalOptions = LayoutOptions.End
            };
            stateIcon.SetBinding(Image.SourceProperty, new Binding("StateIcon"));
            stateIcon.SetBinding(VisualElement.OpacityProperty, new Binding("IsOpacized", converter: busyToOpacity));
            // Each constraint takes the parent's width or height times a factor, giving x, y,
            // width and height in that order. This icon sits near the top-left corner, and the
            // detail icon at 61 mirrors it near the top-right.
            conNameRow.Children.Add(new Grid() { Children = { stateIcon } },
                Constraint.RelativeToParent(p => p.Width * 0.1),
                Constraint.RelativeToParent(p => p.Height * 0.1),
                Constraint.RelativeToParent(p => p.Width * 0.15),
                Constraint.RelativeToParent(p => p.Height * 0.15));

            //设备检查小图标
            var stateDetailIcon = new Image()
            {
                Aspect = Aspect.AspectFit,
                VerticalOptions = LayoutOptions.Fill,
                HorizontalOptions = LayoutOptions.Start,
                Scale = 0.9
            };
            stateDetailIcon.SetBinding(Image.SourceProperty, new Binding("StateDetailIcon"));
            stateDetailIcon.SetBinding(VisualElement.OpacityProperty, new Binding("IsOpacized", converter: busyToOpacity));
            conNameRow.Children.Add(new Grid() { Children = { stateDetailIcon } },
                Constraint.RelativeToParent(p => p.Width * 0.75),
                Constraint.RelativeToParent(p => p.Height * 0.1),
                Constraint.RelativeToParent(p => p.Width * 0.15),
                Constraint.RelativeToParent(p => p.Height * 0.15));

            var currentStatusIcon = new Image()
            {
                Aspect = Aspect.AspectFit,
                VerticalOptions = LayoutOptions.Fill,
                HorizontalOptions = LayoutOptions.Center
            };
            currentStatusIcon.SetBinding(Image.SourceProperty, new Binding("CurrentStatusIcon"));
            var currentStatusGrid = new Grid() { Children = { currentStatusIcon } };
            // Opacity is set on the wrapping Grid here, not on the Image, so the icon fades with
            // its container.
            currentStatusGrid.SetBinding(VisualElement.OpacityProperty, new Binding("IsOpacized", converter: busyToOpacity));
            // In a 200 by 160 row this box lands at x=30, y=32 with width 140 and height 96, which
            // centres it horizontally.
            conNameRow.Children.Add(currentStatusGrid,
                Constraint.RelativeToParent(p => p.Width * 0.15),
                Constraint.RelativeToParent(p => p.Height * 0.2),
                Constraint.RelativeToParent(p => p.Width * 0.7),
                Constraint.RelativeToParent(p => p.Height * 0.6));

            // MaxLines 1 with tail truncation keeps long gateway names on a single line within the
            // 67% width.
            var gatewayNameLabel = new Label()
            {
                Style = Application.Current.Resources["LabelSemiBoldStyle"] as Style,
                FontSize = (double)Application.Current.Resources["FontSizeXXSmall"],
                MaxLines = 1,
                LineBreakMode = LineBreakMode.TailTruncation,
                HorizontalTextAlignment = Xamarin.Forms.TextAlignment.Start,
                VerticalTextAlignment = Xamarin.Forms.TextAlignment.Center
            };
            gatewayNameLabel.SetBinding(Label.TextProperty, new Binding("GatewayName"));
            gatewayNameLabel.SetBinding(Label.TextColorProperty, new Binding("PrimaryColor"));
            var gatewayNameGrid = new Grid() { Children = { gatewayNameLabel } };
            gatewayNameGrid.SetBinding(VisualElement.OpacityProperty, new Binding("IsOpacized", converter: busyToOpacity));
            conNameRow.Children.Add(gatewayNameGrid,
                Constraint.RelativeToParent(p => p.Width * 0.08),
                Constraint.RelativeToParent(p => p.Height * 0.8),
                Constraint.RelativeToParent(p => p.Width * 0.67),
                Constraint.RelativeToParent(p => p.Height * 0.15));

            // No LineBreakMode is set here, unlike the gateway label, so overflow follows the
            // Label default.
            var devNumLabel = new Label()
            {
                Style = Application.Current.Resources["LabelSemiBoldStyle"] as Style,
                FontSize = (double)Application.Current.Resources["FontSizeXXSmall"],
                MaxLines = 1,
                HorizontalTextAlignment = Xamarin.Forms.TextAlignment.End,
                VerticalTextAlignment = Xamarin.Forms.TextAlignment.Center
            };
            devNumLabel.SetBinding(Label.TextProperty, new Binding("DevNumDetail"));
            devNumLabel.SetBinding(Label.TextColorProperty, new Binding("PrimaryColor"));
            var devNumGrid = new Grid() { Children = { devNumLabel } };
            devNumGrid.SetBinding(VisualElement.OpacityProperty, new Binding("IsOpacized", converter: busyToOpacity));
            conNameRow.Children.Add(devNumGrid,
                Constraint.RelativeToParent(p => p.Width * 0.75),
                Constraint.RelativeToParent(p => p.Height * 0.8),
                Constraint.RelativeToParent(p => p.Width * 0.17),
                Constraint.RelativeToParent(p => p.Height * 0.15));

            var busyGrid = new Grid()
            {
                Children =
                {
                    new ActivityIndicator()
                    {
                        Style = (Style)Application.Current.Resources["ActivityIndicatorBaseStyle"]
                    }
                }
            };
            // Only the spinner's visibility depends on Phase, through the phaseUnpairToIsBusy
            // converter. It has no IsOpacized binding, so it is not dimmed with the other
            // elements.
            busyGrid.SetBinding(VisualElement.IsVisibleProperty, new Binding("Phase", converter: (IValueConverter)Application.Current.Resources["phaseUnpairToIsBusy"]));
            conNameRow.Children.Add(busyGrid,
                Constraint.RelativeToParent(p => p.Width * 0.3),
                Constraint.RelativeToParent(p => p.Height * 0.3),
                Constraint.RelativeToParent(p => p.Width * 0.4),
                Constraint.RelativeToParent(p => p.Height * 0.4));

            // conNameRow takes row 0 from the Grid.RowProperty value set at 24.
            layout.Children.Add(conNameRow);

            var nameLabel = new Label()
            {
                Style = (Style)Application.Current.Resources["LabelSemiBoldStyle"],
                FontSize = (double)Application.Current.Resources["FontSizeSmall"],
                LineBreakMode = LineBreakMode.TailTruncation,
                Margin = new Thickness(10, -2, 10, 0),
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.Start
            };
            nameLabel.SetBinding(Label.TextProperty, new Binding("Name"));
            nameLabel.SetBinding(Label.TextColorProperty, new Binding("PrimaryColor"));
            // Places the name in the second row, whose height comes from DashGridNameHeight.
            nameLabel.SetValue(Grid.RowProperty, 1);
            layout.Children.Add(nameLabel);

            return layout;
        }
    }
}
