/*
 * Builds, in code, the visual tree of an invitation popup: a four-row grid with a title over a
 * canvas, two rows of bound device and home labels, and accept and delete buttons bound to
 * commands. LoadDataTemplate assembles the tree. Translate supplies fixed texts by key, and
 * FindResource resolves styles, colors and sizes by walking parentValues before falling back to
 * application resources. Data reaches the controls only through bindings evaluated against
 * whatever BindingContext the tree later receives.
 */
using ZALRAVEL.Resources;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZALRAVEL.Controls.Dictionaries
{
    public partial class PopupDictionary : ResourceDictionary
    {
        private sealed partial class InvitationTemplate
        {
            /// <summary>
            /// Each call creates a new, unshared tree of controls, so every use gets its own grid,
            /// canvas, event subscription and bindings.
            /// </summary>
            internal object LoadDataTemplate()
            {
                // The resource is unboxed as double, so a size stored as another type, such as a
                // boxed int, throws InvalidCastException here.
                var grid = new Grid
                {
                    RowSpacing = 0d,
                    HeightRequest = (double)FindResource("PopupXSmallHeighRequest")
                };
                // The four star rows split the height evenly: a resource value of 200 gives each
                // row 50.
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

                var headerGrid = new Grid();
                Grid.SetRow(headerGrid, 0);
                var canvasView = new SKCanvasView();
                // The canvas draws nothing itself; its content comes from root's handler,
                // subscribed once per built tree.
                canvasView.PaintSurface += root.PopupOnCanvasViewEllipseSurface;
                headerGrid.Children.Add(canvasView);
                // Added after the canvas in the same cell, the title renders on top of it.
                var titleLabel = new Label
                {
                    Text = Translate("4147"),
                    Style = (Style)FindResource("LabelDefLargeStyle"),
                    VerticalTextAlignment = TextAlignment.Center,
                    HorizontalTextAlignment = TextAlignment.Center
                };
                headerGrid.Children.Add(titleLabel);
                grid.Children.Add(headerGrid);

                var infoLayout = new StackLayout
                {
                    VerticalOptions = LayoutOptions.EndAndExpand,
                    HorizontalOptions = LayoutOptions.Center
                };
                // deviceLayout and homeLayout get no row of their own; they stack inside this
                // row-1 layout, which EndAndExpand pushes to the bottom of its row.
                Grid.SetRow(infoLayout, 1);

                var deviceLayout = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    HorizontalOptions = LayoutOptions.Center
                };
                var deviceLabel = new Label();
                // Binding paths are resolved only at runtime against the inherited BindingContext;
                // a path the context lacks leaves the text unset instead of failing.
                deviceLabel.SetBinding(Label.TextProperty, "InvitationDevice");
                deviceLabel.Style = (Style)FindResource("LabelDefSmallStyle");
                deviceLabel.TextColor = (Color)FindResource("EntryTextColor");
                deviceLabel.VerticalOptions = LayoutOptions.Center;
                // Shifts the small caption one unit down relative to the larger value label beside
                // it.
                deviceLabel.TranslationY = 1d;
                deviceLayout.Children.Add(deviceLabel);
                var deviceNameLabel = new Label();
                deviceNameLabel.SetBinding(Label.TextProperty, "InvitationDeviceName");
                deviceNameLabel.Style = (Style)FindResource("LabelDefStyle");
                deviceNameLabel.TextColor = (Color)FindResource("EntryTextColor");
                deviceNameLabel.VerticalOptions = LayoutOptions.Center;
                deviceLayout.Children.Add(deviceNameLabel);
                infoLayout.Children.Add(deviceLayout);

                var homeLayout = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    HorizontalOptions = LayoutOptions.Center
                };
                var homeLabel = new Label();
                homeLabel.SetBinding(Label.TextProperty, "InvitationHome");
                homeLabel.Style = (Style)FindResource("LabelDefSmallStyle");
                homeLabel.TextColor = (Color)FindResource("EntryTextColor");
                homeLabel.VerticalOptions = LayoutOptions.Center;
                homeLabel.TranslationY = 1d;
                homeLayout.Children.Add(homeLabel);
                var homeGroupLabel = new Label();
                homeGroupLabel.SetBinding(Label.TextProperty, "InvitationHomeGroup");
                homeGroupLabel.Style = (Style)FindResource("LabelDefStyle");
                homeGroupLabel.TextColor = (Color)FindResource("EntryTextColor");
                homeGroupLabel.VerticalOptions = LayoutOptions.Center;
                homeLayout.Children.Add(homeGroupLabel);
                infoLayout.Children.Add(homeLayout);
                grid.Children.Add(infoLayout);

                var acceptButton = new Button { Text = Translate("4008") };
                // A Button bound to a command also takes its enabled state from that command's
                // CanExecute.
                acceptButton.SetBinding(Button.CommandProperty, "AcceptInvitationCommand");
                acceptButton.Style = (Style)FindResource("ButtonStyle");
                acceptButton.VerticalOptions = LayoutOptions.End;
                Grid.SetRow(acceptButton, 2);
                grid.Children.Add(acceptButton);

                var deleteButton = new Button { Text = Translate("4237") };
                deleteButton.SetBinding(Button.CommandProperty, "DeleteInvitationCommand");
                deleteButton.Style = (Style)FindResource("ButtonStyle");
                deleteButton.VerticalOptions = LayoutOptions.Center;
                Grid.SetRow(deleteButton, 3);
                grid.Children.Add(deleteButton);

                return grid;
            }

            private static string Translate(string key)
            {
                // The cast requires the extension to produce a string; any other result throws
                // InvalidCastException.
                return (string)((IMarkupExtension)new TranslateExtension { Text = key }).ProvideValue(null);
            }

            private object FindResource(string key)
            {
                // Parents are searched in the order of parentValues, both plain dictionaries and
                // elements' Resources, so a key in an earlier entry shadows the same key further
                // on.
                foreach (var parent in parentValues)
                {
                    if (parent is ResourceDictionary dictionary && dictionary.TryGetValue(key, out var dictionaryValue))
                        return dictionaryValue;
                    if (parent is VisualElement element && element.Resources.TryGetValue(key, out var elementValue))
                        return elementValue;
                }
                // Application resources are consulted only after every parent misses, and are
                // skipped when no application exists.
                if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out var applicationValue))
                    return applicationValue;
                // A key found nowhere raises the exception type XAML uses for StaticResource
                // lookups, so a misspelled key fails while the template is being built.
                throw new XamlParseException($"StaticResource not found for key {key}", new XmlLineInfo());
            }
        }
    }
}
