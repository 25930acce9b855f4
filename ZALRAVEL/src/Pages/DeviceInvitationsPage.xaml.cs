/*
 * Code-behind for a detail page that paints a filled ellipse on a SkiaSharp canvas, coloured by
 * the view model when it supplies a colour.
 */
using Xamarin.Forms;
using MvvmCross.Forms.Presenters.Attributes;
using ZALRAVEL.ViewModels;
using ZALRAVEL.Controls.Pages;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using ZALRAVEL.Resources;

namespace ZALRAVEL.Pages
{
    [MvxMasterDetailPagePresentation(MasterDetailPosition.Detail)]
    public partial class DeviceInvitationsPage : BaseContentPage
    {
        public DeviceInvitationsPage()
        {
            InitializeComponent();
        }

        void PopupOnCanvasViewEllipseSurface(object sender, SKPaintSurfaceEventArgs args)
        {
            SKImageInfo info = args.Info;
            SKSurface surface = args.Surface;
            SKCanvas canvas = surface.Canvas;

            canvas.Clear();

            // Fallback colour: if ViewModel is not a DeviceScheduleWeekViewModel, the cast yields
            // null, the property access throws, and the catch keeps this value.
            SKColor skColor = AppDictionary.TryGetResource<Color>("AppMain100Color").ToSKColor();
            try
            {
                skColor = (ViewModel as DeviceScheduleWeekViewModel).PopupTitleBackground.ToSKColor();
            }
            catch { };

            SKPaint paint = new SKPaint
            {
                Style = SKPaintStyle.Fill,
                Color = skColor,
                IsAntialias = true
            };
            // The centre sits on the top edge, so only the lower half shows. On a 200x50 canvas,
            // radii of 200 and 50 make an arc that reaches past both sides.
            canvas.DrawOval(info.Width / 2, 0, info.Height * 4, info.Height, paint);

        }
    }
}
