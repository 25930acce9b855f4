/*
 * Attaches a scaling animation to image_blinking when the page appears, unless the view model
 * reports ProgressIsRunning, and detaches it on disappearing; a SkiaSharp paint handler fills a
 * wide oval along the bottom of a canvas.
 */
using System.Linq;
using ZALRAVEL.Controls.Pages;
using ZALRAVEL.Functions.Behaviors;
using ZALRAVEL.ViewModels;
using MvvmCross.Forms.Presenters.Attributes;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZALRAVEL.Resources;

namespace ZALRAVEL.Pages
{
    [MvxMasterDetailPagePresentation(MasterDetailPosition.Detail)]
    public partial class DeviceProgramPage : BaseContentPage
    {
        public DeviceProgramPage()
        {
            InitializeComponent();
        }

        protected override void OnAppearing()
        {
            try
            {
                // isRun is true when ProgressIsRunning is false.
                var isRun = !(ViewModel as DeviceProgramViewModel).ProgressIsRunning;
                if (isRun) image_blinking.Behaviors.Add(new ImageScaledBehavior { ScaleFactor = 1.2, AnimationPeriodMs = 250, ReturningPeriodMs = 250, Delay = 1000 });
                base.OnAppearing();
            }
            catch { }
        }

        protected override void OnDisappearing()
        {
            try
            {
                // Only the first ImageScaledBehavior found is removed, matching the single one
                // OnAppearing adds.
                var behavior = image_blinking.Behaviors.FirstOrDefault(b => b is ImageScaledBehavior);
                if (behavior != null)
                {
                    image_blinking.Behaviors.Remove(behavior);
                }
                base.OnDisappearing();
            }
            catch { }
        }

        void OnCanvasViewEllipseSurface(object sender, SKPaintSurfaceEventArgs args)
        {
            var info = args.Info;
            var surface = args.Surface;
            var canvas = surface.Canvas;

            canvas.Clear();

            // Draw ellipse
            var fillPaint = new SKPaint();
            fillPaint.Style = SKPaintStyle.Fill;
            // The fill color comes from the app resource AppMain100Color, converted to an SKColor.
            fillPaint.Color = AppDictionary.TryGetResource<Color>("AppMain100Color").ToSKColor();
            fillPaint.IsAntialias = true;

            int height = info.Height;
            // The center sits on the bottom edge with radii 4×height and height, so only the top
            // half shows; for height 100 the visible part spans y 0 to 100 and 800 pixels either
            // side of center.
            canvas.DrawOval(info.Width / 2, info.Height, height * 4, height, fillPaint);
        }
    }
}
