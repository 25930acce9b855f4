// Stand-in for Syncfusion.XForms.Expander: a header that, tapped, shows or hides the content.
using Xamarin.Forms;

namespace Syncfusion.XForms.Expander
{
    public enum IconPosition
    {
        Start,
        End
    }

    [ContentProperty(nameof(Content))]
    public class SfExpander : StackLayout
    {
        public static readonly BindableProperty HeaderProperty =
            BindableProperty.Create(nameof(Header), typeof(View), typeof(SfExpander), null, propertyChanged: OnPartChanged);

        public static readonly BindableProperty ContentProperty =
            BindableProperty.Create(nameof(Content), typeof(View), typeof(SfExpander), null, propertyChanged: OnPartChanged);

        public static readonly BindableProperty IsExpandedProperty =
            BindableProperty.Create(nameof(IsExpanded), typeof(bool), typeof(SfExpander), false, BindingMode.TwoWay, propertyChanged: OnPartChanged);

        private readonly TapGestureRecognizer _headerTap = new TapGestureRecognizer();

        public SfExpander()
        {
            Spacing = 0;
            _headerTap.Tapped += (sender, e) => IsExpanded = !IsExpanded;
        }

        public View Header
        {
            get => (View)GetValue(HeaderProperty);
            set => SetValue(HeaderProperty, value);
        }

        public View Content
        {
            get => (View)GetValue(ContentProperty);
            set => SetValue(ContentProperty, value);
        }

        public bool IsExpanded
        {
            get => (bool)GetValue(IsExpandedProperty);
            set => SetValue(IsExpandedProperty, value);
        }

        /// <summary>
        /// These three are only stored: this stub draws no expander icon and no header background,
        /// unlike the Syncfusion control.
        /// </summary>
        public Color HeaderBackgroundColor { get; set; }
        public Color IconColor { get; set; }
        public IconPosition HeaderIconPosition { get; set; }

        private static void OnPartChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var expander = (SfExpander)bindable;
            if (oldValue is View oldHeader && oldHeader.GestureRecognizers.Contains(expander._headerTap))
                oldHeader.GestureRecognizers.Remove(expander._headerTap);
            expander.Children.Clear();
            if (expander.Header != null)
            {
                if (!expander.Header.GestureRecognizers.Contains(expander._headerTap))
                    expander.Header.GestureRecognizers.Add(expander._headerTap);
                expander.Children.Add(expander.Header);
            }
            if (expander.Content != null)
            {
                // Content appears or vanishes at once here, while the Syncfusion expander animates
                // expanding and collapsing.
                expander.Content.IsVisible = expander.IsExpanded;
                expander.Children.Add(expander.Content);
            }
        }
    }
}
