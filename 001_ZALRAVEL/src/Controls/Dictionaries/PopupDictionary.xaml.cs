using ZALRAVEL.Resources;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZALRAVEL.Controls.Dictionaries
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PopupDictionary : ResourceDictionary
    {
        public PopupDictionary()
        {
            InitializeComponent();
        }

        private void PopupOnCanvasViewEllipseSurface(object sender, SKPaintSurfaceEventArgs args)
        {
            SKImageInfo info = args.Info;
            SKSurface surface = args.Surface;
            SKCanvas canvas = surface.Canvas;
            // Clears to transparent, so outside the oval the view behind shows through.
            canvas.Clear();

            SKPaint fillPaint = new SKPaint
            {
                Style = SKPaintStyle.Fill,
                Color = AppDictionary.TryGetResource<Color>("AppMain100Color").ToSKColor(),
                IsAntialias = true,
            };

            int height = info.Height;
            // Centred on the top edge with radii 4×height and height, so only the lower half
            // shows; a 50-pixel-high canvas gets an arc 400 wide touching the bottom.
            canvas.DrawOval(info.Width / 2, 0, height * 4, height, fillPaint);
        }
    }
}
