/*
 * Draws two filled shapes in the indigo template color for the popup's canvas views, each on a
 * surface first cleared to transparent. One handler draws a triangle whose base is the bottom edge
 * and whose tip is the top middle; the other draws a half-disc centered at the top middle.
 */
using System;
using ZALRAVEL.Control.Base;
using ZALRAVEL.WebAPIService;
using Syncfusion.SfRotator.XForms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using ZALRAVEL.Core;
using ZALRAVEL.Resources;
using Xamarin.Essentials;

namespace ZALRAVEL.Controls.Dictionaries
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PopupDictionary
    {
        public PopupDictionary()
        {
            InitializeComponent();
        }

        private void PopupOnCanvasViewArrowSurface(object sender, SKPaintSurfaceEventArgs e)
        {
            SKCanvas canvas = e.Surface.Canvas;
            canvas.Clear(Colors.Transparent.ToSKColor());
            SKPaint paint = new SKPaint
            {
                Style = SKPaintStyle.Fill,
                Color = AppInspectionTablet.GetColorWithTemplate(StaticColors.BackIndigoColor).ToSKColor(),
            };
            SKPath path = new SKPath();

            // The base runs from the bottom-left to the bottom-right corner, and Close adds the
            // edge back from the tip.
            path.MoveTo(0, e.Info.Height);
            path.LineTo(e.Info.Width, e.Info.Height);
            // Integer division puts the tip half a pixel left of center on odd widths.
            path.LineTo(e.Info.Width / 2, 0);
            path.Close();

            canvas.DrawPath(path, paint);
        }

        private void PopupOnCanvasViewEllipseSurface(object sender, SKPaintSurfaceEventArgs e)
        {
            SKCanvas canvas = e.Surface.Canvas;
            canvas.Clear(Colors.Transparent.ToSKColor());
            SKPaint paint = new SKPaint
            {
                Style = SKPaintStyle.Fill,
                Color = AppInspectionTablet.GetColorWithTemplate(StaticColors.BackIndigoColor).ToSKColor(),
            };
            SKPath path = new SKPath();
            // The radius is one fifth of the height; for a height of 100 it is 20, so the arc runs
            // from (W/2, -20) to (W/2, 20).
            var point = Math.Round(e.Info.Height / 5f);
            var start = new SKPoint(e.Info.Width / 2f, -(float)point);

            path.MoveTo(start.X, start.Y);
            // The endpoints are exactly one diameter apart, so the arc is a semicircle and Close
            // draws the straight side.
            path.ArcTo((float)point, (float)point, 0, SKPathArcSize.Large, SKPathDirection.Clockwise, start.X, start.Y + 2 * (float)point);
            path.Close();
            canvas.DrawPath(path, paint);
        }
    }
}
