/*
 * Each paint of the surface clears the canvas and draws the lower half of a wide filled oval,
 * coloured by the view model or a resource fallback.
 */
using ZALRAVEL.Controls.Pages;
using ZALRAVEL.Resources;
using ZALRAVEL.ViewModels;
using MvvmCross.Forms.Presenters.Attributes;
using SkiaSharp;
using SkiaSharp.Views.Forms;

namespace ZALRAVEL.Pages
{

    [MvxMasterDetailPagePresentation(MasterDetailPosition.Detail)]
    public partial class DeviceScheduleWeekPage : BaseContentPage
    {
        void PopupOnCanvasViewEllipseSurface(object sender, SKPaintSurfaceEventArgs args)
        {
            SKImageInfo info = args.Info;
            SKSurface surface = args.Surface;
            SKCanvas canvas = surface.Canvas;

            canvas.Clear();

            // This resource colour stays if the view model isn't a DeviceScheduleWeekViewModel or
            // reading its colour throws.
            SKColor color = AppDictionary.TryGetResource<Xamarin.Forms.Color>("AppMain100Color").ToSKColor();
            try
            {
                color = (this.ViewModel as DeviceScheduleWeekViewModel).PopupTitleBackground.ToSKColor();
            }
            catch (System.Exception) { }

            SKPaint ellipsePaint = new SKPaint
            {
                Style = SKPaintStyle.Fill,
                Color = color,
                IsAntialias = true
            };

            // Centre is top-middle with radii height×4 and height, so a 300×50 canvas shows x −50
            // to 350, down to y 50.
            canvas.DrawOval(info.Width / 2, 0, info.Height * 4, info.Height, ellipsePaint);
        }
    }
}
