// Stand-in for Syncfusion.XForms.PopupLayout: a popup that, when opened, builds its content from the template.
using Xamarin.Forms;

namespace Syncfusion.XForms.PopupLayout
{
    public class PopupStyle
    {
        public double BorderThickness { get; set; }
        public Color BorderColor { get; set; }
        public double CornerRadius { get; set; }
    }

    /// <summary>The popup's frame; its Content is created from ContentTemplate when the popup opens.</summary>
    public class PopupView : ContentView
    {
        public bool ShowHeader { get; set; } = true;
        public bool ShowFooter { get; set; } = true;
        public bool ShowCloseButton { get; set; } = true;
        public PopupStyle PopupStyle { get; set; } = new PopupStyle();
        public DataTemplate ContentTemplate { get; set; }
    }

    /// <summary>
    /// Opening (Show or IsOpen = true) puts a fresh content from PopupView.ContentTemplate in the PopupView, which
    /// takes the popup's BindingContext. Nothing is drawn here: the popup is its state and its content.
    /// </summary>
    public class SfPopupLayout : ContentView
    {
        public static readonly BindableProperty IsOpenProperty =
            BindableProperty.Create(nameof(IsOpen), typeof(bool), typeof(SfPopupLayout), false, BindingMode.TwoWay, propertyChanged: OnIsOpenChanged);

        public static readonly BindableProperty PopupViewProperty =
            BindableProperty.Create(nameof(PopupView), typeof(PopupView), typeof(SfPopupLayout), null, propertyChanged: OnPopupViewChanged);

        public bool IsOpen
        {
            get => (bool)GetValue(IsOpenProperty);
            set => SetValue(IsOpenProperty, value);
        }

        public PopupView PopupView
        {
            get => (PopupView)GetValue(PopupViewProperty);
            set => SetValue(PopupViewProperty, value);
        }

        /// <summary>Opens the popup (there is no screen to fill).</summary>
        public void Show(bool isFullScreen = false) => IsOpen = true;

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            if (PopupView != null)
                SetInheritedBindingContext(PopupView, BindingContext);
        }

        private static void OnPopupViewChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if (newValue is PopupView view)
                SetInheritedBindingContext(view, ((SfPopupLayout)bindable).BindingContext);
        }

        private static void OnIsOpenChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var view = ((SfPopupLayout)bindable).PopupView;
            if ((bool)newValue && view?.ContentTemplate != null)
            {
                var template = view.ContentTemplate is DataTemplateSelector selector ? selector.SelectTemplate(view.BindingContext, view) : view.ContentTemplate;
                var content = template.CreateContent();
                view.Content = content as View ?? (content as ViewCell)?.View;
            }
        }
    }
}
