/*
 * Fills the main detail page's device list with tiles and paints a filled oval on a Skia canvas
 * behind it. The constructor picks a tile template for each list item, and the paint handler
 * redraws the oval whenever the canvas asks for a new surface.
 */
using MvvmCross.Forms.Presenters.Attributes;
using Xamarin.Forms.Xaml;
using MvvmCross.ViewModels;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;
using ZALRAVEL.Controls.Pages;
using ZALRAVEL.DataModels;
using ZALRAVEL.Resources;

namespace ZALRAVEL.Pages
{
	[MvxMasterDetailPagePresentation(MasterDetailPosition.Detail, NoHistory = true)]
	[XamlCompilation(Xamarin.Forms.Xaml.XamlCompilationOptions.Compile)]
    public partial class MainDetailPage : BaseContentPage
    {
		public MainDetailPage()
        {
			// InitializeComponent must run first, because HomeDevicesView is created by the XAML
			// load.
			InitializeComponent();
			HomeDevicesView.ItemTemplate = new DeviceTileSelector
			{
				DeviceTile = new DataTemplate(LoadDataTemplate),
				AddDeviceTile = new DataTemplate(new AddDeviceTemplate { parentValues = new object[] { this } }.LoadDataTemplate)
			};
		}

		/// <summary>
		/// The "+" item of a home gets the add-device tile, every device the dashboard tile.
		/// </summary>
		private sealed class DeviceTileSelector : DataTemplateSelector
		{
			internal DataTemplate DeviceTile;
			internal DataTemplate AddDeviceTile;

			/// <summary>
			/// Any item other than an AddDeviceIot, null included, gets the device tile.
			/// </summary>
			protected override DataTemplate OnSelectTemplate(object item, BindableObject container) => item is AddDeviceIot ? AddDeviceTile : DeviceTile;
		}

		private void OnCanvasViewEllipseSurface(object sender, SKPaintSurfaceEventArgs args)
		{
			var info = args.Info;
			var surface = args.Surface;
			var canvas = surface.Canvas;
			canvas.Clear();

			var paint = new SKPaint
			{
				Style = SKPaintStyle.Fill,
                Color = AppDictionary.TryGetResource<Xamarin.Forms.Color>("AppMain100Color").ToSKColor(),
				IsAntialias = true
			};

			// Width 400, height 200 draws the oval centred at (200, 0) with radii 240 and 200. It
			// spans x from -40 to 440, so only its lower half shows.
			canvas.DrawOval(info.Width / 2, 0, info.Width * 0.6f, info.Height, paint);
		}
	}
}
