using Xamarin.Forms;

namespace ZALRAVEL.Controls
{
    /// <summary>
    /// Entry with a rounded border; the platform renderer draws CornerRadius.
    /// </summary>
    public class CustomEntry : Entry
    {
        public static readonly BindableProperty CornerRadiusProperty =
            BindableProperty.Create(nameof(CornerRadius), typeof(double), typeof(CustomEntry), 0d);

        public double CornerRadius
        {
            get => (double)GetValue(CornerRadiusProperty);
            set => SetValue(CornerRadiusProperty, value);
        }
    }
}
