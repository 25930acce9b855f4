/*
 * Builds, in code, the visual tree for an add-device dashboard tile and returns it as the
 * template's root. The tile is an outer grid whose two row heights come from resources, holding an
 * inner star-sized grid with a centred image and a translated caption below it. Tapping the image
 * runs a command taken from the page's binding context and passes the tile's own data item.
 * Styles, sizes and the page reference are resolved by searching parentValues in order, so that
 * array must be set before LoadDataTemplate is called.
 */
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;

namespace ZALRAVEL.Pages
{
    public partial class MainDetailPage : ZALRAVEL.Controls.Pages.BaseContentPage
    {
        private sealed partial class AddDeviceTemplate
        {
            /// <summary>
            /// Ancestor objects searched in order by both lookup helpers; if it is still null,
            /// LoadDataTemplate throws on its first resource lookup.
            /// </summary>
            internal object[] parentValues;

            internal object LoadDataTemplate()
            {
                var root = new Grid();
                root.Style = (Style)FindResource("DashGridStyle");
                root.RowDefinitions.Add(new RowDefinition { Height = (GridLength)FindResource("DashGridSquareHeight") });
                root.RowDefinitions.Add(new RowDefinition { Height = (GridLength)FindResource("DashGridNameHeight") });

                var content = new Grid
                {
                    RowSpacing = 5d,
                    ColumnSpacing = 0d
                };
                // Row stars total 10 (2.2+5+1+1.8), so the image row gets half the inner height
                // and the caption row a tenth.
                content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2.2, GridUnitType.Star) });
                content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(5, GridUnitType.Star) });
                content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1.8, GridUnitType.Star) });
                // Column stars also total 10, which centres the image column at half the width
                // between two quarter-width margins.
                content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2.5, GridUnitType.Star) });
                content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5, GridUnitType.Star) });
                content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2.5, GridUnitType.Star) });

                var image = new Image
                {
                    Source = (ImageSource)FindResource("ImageAddDevice"),
                    Aspect = Aspect.AspectFit,
                    HorizontalOptions = LayoutOptions.Fill,
                    VerticalOptions = LayoutOptions.End
                };
                // The image goes in the centre cell, and End alignment pushes it to the bottom of
                // that row, just above the caption.
                Grid.SetRow(image, 1);
                Grid.SetColumn(image, 1);

                var tap = new TapGestureRecognizer
                {
                    NumberOfTapsRequired = 1
                };
                // The command comes from the named page's BindingContext rather than the tile's,
                // because the tile's own context is the data item.
                tap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("BindingContext.DeviceSelected", source: FindReference("mainDetailPageRef")));
                // The "." path passes the tile's whole binding context, its data item, as the
                // command parameter.
                tap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
                image.GestureRecognizers.Add(tap);
                content.Children.Add(image);

                var caption = new Label
                {
                    Text = (string)((IMarkupExtension)new ZALRAVEL.Resources.TranslateExtension { Text = "4114" }).ProvideValue(null),
                    Style = (Style)FindResource("LabelSemiBoldStyle"),
                    FontSize = (double)FindResource("FontSizeXXSmall"),
                    TextColor = (Color)FindResource("PlusSignColor"),
                    HorizontalTextAlignment = TextAlignment.Center,
                    VerticalTextAlignment = TextAlignment.Start
                };
                Grid.SetRow(caption, 2);
                Grid.SetColumn(caption, 0);
                // Spanning all three columns lets the centred caption use the full tile width.
                Grid.SetColumnSpan(caption, 3);
                content.Children.Add(caption);

                // No row is set, so the inner grid occupies the outer grid's first row.
                root.Children.Add(content);
                return root;
            }

            /// <summary>
            /// Returns the first match, checking each parent's own resources in order before
            /// Application.Current; an unknown key throws KeyNotFoundException.
            /// </summary>
            private object FindResource(string key)
            {
                foreach (var parent in parentValues)
                {
                    if (parent is VisualElement element && element.Resources != null && element.Resources.TryGetValue(key, out var value))
                        return value;
                    if (parent is Application application && application.Resources != null && application.Resources.TryGetValue(key, out var applicationValue))
                        return applicationValue;
                }
                if (Application.Current?.Resources != null && Application.Current.Resources.TryGetValue(key, out var currentValue))
                    return currentValue;
                throw new KeyNotFoundException($"StaticResource not found for key {key}");
            }

            /// <summary>
            /// Searches the name scope of each bindable parent in order, returns the first non-null
            /// match and throws if none is found.
            /// </summary>
            private object FindReference(string name)
            {
                foreach (var parent in parentValues)
                {
                    if (parent is BindableObject bindable)
                    {
                        var value = NameScope.GetNameScope(bindable)?.FindByName(name);
                        if (value != null)
                            return value;
                    }
                }
                throw new KeyNotFoundException($"Can not find the object referenced by `{name}`");
            }
        }
    }
}
