/*
 * Builds, in code, the view for one device tile. It is a two-row Grid: the top row is a square
 * RelativeLayout stacking a background image, a status icon and a busy spinner, and the bottom row
 * is a name label. Styles, sizes and converters come from FindResource, which searches the
 * elements in parentValues and then the application resources. The tap command comes from the
 * element that FindReference locates by name. All other bindings resolve against the tile's own
 * binding context.
 */
using ZALRAVEL.Controls.Pages;
using MvvmCross.Forms.Presenters.Attributes;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZALRAVEL.Pages
{ 
    [MvxMasterDetailPagePresentation(MasterDetailPosition.Detail, NoHistory = true)]
    public partial class MainDetailPage : BaseContentPage
    {
        private sealed partial class DeviceTileTemplate
        {
            internal object LoadDataTemplate()
            {
                var tile = new Grid
                {
                    Style = (Style)FindResource("DashGridStyle")
                };
                // Both row heights come from resources, so a missing key throws here before any
                // tile is returned.
                tile.RowDefinitions.Add(new RowDefinition { Height = (GridLength)FindResource("DashGridSquareHeight") });
                tile.RowDefinitions.Add(new RowDefinition { Height = (GridLength)FindResource("DashGridNameHeight") });

                var tap = new TapGestureRecognizer();
                // The source is the referenced element, so the path reads DeviceSelected from that
                // element's binding context rather than from the tile's item. The "." binding then
                // passes the tile's own item as the command parameter.
                tap.SetBinding(TapGestureRecognizer.CommandProperty,
                    new Binding("BindingContext.DeviceSelected", source: FindReference("mainDetailPageRef")));
                tap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
                tap.NumberOfTapsRequired = 1;
                tile.GestureRecognizers.Add(tap);

                var square = new RelativeLayout();
                Grid.SetRow(square, 0);

                var background = new Image
                {
                    Source = "dash_item_back",
                    Aspect = Aspect.AspectFill
                };
                // The four constraints are x, y, width and height as fractions of the square, so
                // 0, 0, 1, 1 makes the background fill it entirely.
                square.Children.Add(background, ParentWidth(0), ParentHeight(0), ParentWidth(1), ParentHeight(1));

                var statusArea = new Grid();
                statusArea.SetBinding(VisualElement.OpacityProperty,
                    new Binding("IsOpacized", converter: (IValueConverter)FindResource("busyToOpacity")));
                var statusIcon = new Image
                {
                    Aspect = Aspect.AspectFit,
                    VerticalOptions = LayoutOptions.Fill,
                    HorizontalOptions = LayoutOptions.Center
                };
                statusIcon.SetBinding(Image.SourceProperty, "CurrentStatusIcon");
                statusArea.Children.Add(statusIcon);
                // The status area spans 0.15 to 0.85 of the width and 0.2 to 0.8 of the height. On
                // a 200 by 200 square that is a 140 by 120 box at (30, 40).
                square.Children.Add(statusArea, ParentWidth(0.15), ParentHeight(0.2), ParentWidth(0.7), ParentHeight(0.6));

                var busyArea = new Grid();
                busyArea.SetBinding(VisualElement.IsVisibleProperty,
                    new Binding("Phase", converter: (IValueConverter)FindResource("phaseUnpairToIsBusy")));
                var busyIndicator = new ActivityIndicator
                {
                    Style = (Style)FindResource("ActivityIndicatorBaseStyle")
                };
                busyArea.Children.Add(busyIndicator);
                // The spinner covers the middle 0.3 to 0.7 on both axes. It is added after the
                // status area, so it draws on top of the icon whenever the Phase converter makes
                // it visible.
                square.Children.Add(busyArea, ParentWidth(0.3), ParentHeight(0.3), ParentWidth(0.4), ParentHeight(0.4));

                tile.Children.Add(square);

                var nameLabel = new Label();
                nameLabel.SetBinding(Label.TextProperty, "Name");
                nameLabel.Style = (Style)FindResource("LabelSemiBoldStyle");
                nameLabel.FontSize = (double)FindResource("FontSizeSmall");
                nameLabel.SetBinding(Label.TextColorProperty, "PrimaryColor");
                nameLabel.LineBreakMode = LineBreakMode.TailTruncation;
                // The negative top margin pulls the label 2 units up toward the square, and the
                // side margins keep truncated text off the tile edges.
                nameLabel.Margin = new Thickness(10, -2, 10, 0);
                nameLabel.VerticalOptions = LayoutOptions.Start;
                nameLabel.HorizontalOptions = LayoutOptions.Start;
                Grid.SetRow(nameLabel, 1);
                tile.Children.Add(nameLabel);

                return tile;
            }

            private static Constraint ParentWidth(double factor)
            {
                // The lambda captures factor and runs on each layout pass, so the size follows the
                // parent's current width.
                return Constraint.RelativeToParent(parent => parent.Width * factor);
            }

            private static Constraint ParentHeight(double factor)
            {
                return Constraint.RelativeToParent(parent => parent.Height * factor);
            }

            private object FindResource(string key)
            {
                // The first element in parentValues whose resources hold the key wins. Application
                // resources are only the fallback.
                foreach (var parent in parentValues)
                {
                    if (parent is VisualElement element && element.Resources != null
                        && element.Resources.TryGetValue(key, out var value))
                    {
                        return value;
                    }
                }

                if (Application.Current != null && Application.Current.Resources != null
                    && Application.Current.Resources.TryGetValue(key, out var appValue))
                {
                    return appValue;
                }

                // Throwing instead of returning null means the casts in LoadDataTemplate never
                // receive a missing value.
                throw new KeyNotFoundException($"StaticResource not found for key {key}");
            }

            private object FindReference(string name)
            {
                foreach (var parent in parentValues)
                {
                    if (parent is Element element)
                    {
                        // Each element's name scope is tried in turn, and the first non-null match
                        // is returned.
                        var found = element.FindByName<object>(name);
                        if (found != null)
                            return found;
                    }
                }

                throw new KeyNotFoundException($"Can not find the object referenced by `{name}`");
            }
        }
    } 
}
