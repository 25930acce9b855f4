// Stand-in for Syncfusion.XForms.Buttons: SfSwitch with its on/off visual states and switch settings.
using Xamarin.Forms;

namespace Syncfusion.XForms.Buttons
{
    public enum VisualType
    {
        Cupertino
    }

    public sealed class OnState
    {
    }

    public sealed class OffState
    {
    }

    /// <summary>How the switch looks in the state TState (OnState or OffState); set through a visual-state setter.</summary>
    public class DefaultSwitchSettings<TState>
    {
        public bool HasThumbShadow { get; set; }
        public double ThumbBorderWidth { get; set; }
        public double ThumbHeightRequest { get; set; }
        public double ThumbWidthRequest { get; set; }
        public double ThumbCornerRadius { get; set; }
        public Color ThumbColor { get; set; }
        public double TrackBorderWidth { get; set; }
        public double TrackHeightRequest { get; set; }
        public double TrackWidthRequest { get; set; }
        public double TrackCornerRadius { get; set; }
        public Color TrackColor { get; set; }
    }

    /// <summary>A tap flips IsOn (two-way); the visual state follows as "On" or "Off".</summary>
    public class SfSwitch : View
    {
        public static readonly BindableProperty IsOnProperty =
            BindableProperty.Create(nameof(IsOn), typeof(bool), typeof(SfSwitch), false, BindingMode.TwoWay, propertyChanged: OnIsOnChanged);

        public static readonly BindableProperty SwitchSettingsProperty =
            BindableProperty.Create(nameof(SwitchSettings), typeof(object), typeof(SfSwitch), null);

        public SfSwitch()
        {
            var tap = new TapGestureRecognizer();
            tap.Tapped += (sender, e) => IsOn = !IsOn;
            GestureRecognizers.Add(tap);
        }

        public bool IsOn
        {
            get => (bool)GetValue(IsOnProperty);
            set => SetValue(IsOnProperty, value);
        }

        /// <summary>The settings of the current state (a DefaultSwitchSettings&lt;OnState|OffState&gt;).</summary>
        public object SwitchSettings
        {
            get => GetValue(SwitchSettingsProperty);
            set => SetValue(SwitchSettingsProperty, value);
        }

        public bool EnableRippleAnimation { get; set; } = true;
        public VisualType VisualType { get; set; }

        protected override void ChangeVisualState()
        {
            base.ChangeVisualState();
            VisualStateManager.GoToState(this, IsOn ? "On" : "Off");
        }

        private static void OnIsOnChanged(BindableObject bindable, object oldValue, object newValue)
            => ((SfSwitch)bindable).ChangeVisualState();
    }
}
