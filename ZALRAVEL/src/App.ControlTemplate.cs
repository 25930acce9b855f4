/*
 * Builds the shared page frame. SetupControlTemplate wraps LoadDataTemplate in a factory, so each
 * page that applies the template gets a fresh grid. That grid has a title row bound to the page's
 * HeaderText and a content row for the page's own content. Colors and styles are read from the
 * running App's resources.
 */
using ZALRAVEL.Functions;
using ZALRAVEL.Interfaces;
using ZALRAVEL.Services;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Crashes;
using Microsoft.AppCenter.Analytics;
using MvvmCross;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using Serilog;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Syncfusion.Licensing;

namespace ZALRAVEL
{
    public partial class App : Xamarin.Forms.Application, IAppLifecycle
    {
        /// <summary>
        /// The page frame that App.xaml hands out as SetupControlTemplate: LoadDataTemplate builds
        /// it each time a page applies the template, reading the current application's resources.
        /// </summary>
        public static ControlTemplate SetupControlTemplate => new ControlTemplate(() => ((App)Current).LoadDataTemplate());

        private View LoadDataTemplate()
        {
            // Header
            var headerGrid = new Grid { BackgroundColor = (Color)Resources["AppMain100Color"],RowSpacing = 0 };
            // Headertitel
            headerGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            // Star sizing splits the height 1:9, so on an 800-unit page the title row gets 80
            // units and the content row 720.
            headerGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(9, GridUnitType.Star) });
            var headerlabel = new Label
            {
            Style = (Style)Resources["LabelTitleStyle"],
            Margin = new Thickness(20, 0, 20, 0)
             };
            // The TemplateBinding resolves against the templated page, so the label shows the
            // HeaderText of the page's binding context.
            headerlabel.SetBinding(Label.TextProperty, new TemplateBinding("BindingContext.HeaderText"));
            headerGrid.Children.Add(headerlabel, 0, 0);
            // Contentpresenter
            var contentPresenter = new ContentPresenter();
            // Row 1 places the page's own content below the title row.
            headerGrid.Children.Add(contentPresenter, 0, 1);
            // Package it
            return headerGrid;
        }
    }
}
