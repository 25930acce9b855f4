/*
 * Draws a filled oval on a SkiaSharp canvas for a settings page shown in the detail pane of a
 * master-detail layout, using the popup title color from the view model when one is available.
 */
using MvvmCross.Forms.Presenters.Attributes;
using ZALRAVEL.Controls.Pages;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;
using SkiaSharp.Views.Forms;
using SkiaSharp;
using ZALRAVEL.Resources;
using ZALRAVEL.ViewModels;

namespace ZALRAVEL.Pages
{
    [MvxMasterDetailPagePresentation(MasterDetailPosition.Detail)]
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MainSettingsPage : BaseContentPage
    {
        #region Constructors

        public MainSettingsPage()
        {
            InitializeComponent();
        }

        #endregion

        #region Control`s actions

        private void PopupOnCanvasViewEllipseSurface(object sender, SKPaintSurfaceEventArgs args)
        {
            SKImageInfo info = args.Info;
            SKSurface surface = args.Surface;
            SKCanvas canvas = surface.Canvas;

            // Clear with no color wipes the previous frame to transparent, so each repaint starts
            // from an empty canvas.
            canvas.Clear();

            SKColor bgColor = AppDictionary.TryGetResource<Color>("AppMain100Color").ToSKColor();
            // If ViewModel is not a DeviceScheduleWeekViewModel, the cast gives null, the property
            // access throws, and the empty catch keeps the resource color.
            try { bgColor = (ViewModel as DeviceScheduleWeekViewModel).PopupTitleBackground.ToSKColor(); } catch { }
            SKPaint paint = new SKPaint()
            {
                Style = SKPaintStyle.Fill,
                Color = bgColor,
                IsAntialias = true
            };
            // The center sits on the top edge, so only the lower half shows; with a height of 50,
            // the oval spans y from -50 to 50 and reaches 200 either side horizontally.
            canvas.DrawOval(info.Width / 2, 0, info.Height * 4, info.Height, paint);
        }         

        #endregion
    }
}
