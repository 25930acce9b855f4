/*
 * Builds the device week-schedule page in code and binds it to a view model. Two full-height
 * layouts are stacked in one grid, and DeviceIsSwitchProg shows one of them: the thermostat layout
 * has a canvas header, two setpoint tiles and a day list, and the switch layout has only a day
 * list. While ProgressIsRunning is true, both layouts are dimmed and disabled and a pause message
 * and spinner appear. Resources are looked up on the page first, then on the application. The
 * canvas header is painted by the view model.
 */
using ZALRAVEL.Controls.Pages;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;
using SKPaintSurfaceEventArgs = SkiaSharp.Views.Forms.SKPaintSurfaceEventArgs;
using MvvmCross.Forms.Presenters.Attributes;
using ZALRAVEL.ViewModels;

namespace ZALRAVEL.Pages
{
    [MvxMasterDetailPagePresentation(position: MasterDetailPosition.Detail)]
    public partial class DeviceScheduleWeekPage : BaseContentPage
    {
        /// <summary>
        /// Root view that holds the main grid; it is assigned in InitializeComponent and becomes
        /// the page Content.
        /// </summary>
        private ContentView ScheduleContentView;

        public DeviceScheduleWeekPage()
        {
            NavigationPage.SetHasNavigationBar(this, false);
            InitializeComponent();
        }

        /// <summary>
        /// Registers the day template in page Resources before any list is created, because
        /// CreateWeekScheduleList resolves it through FindStaticResource. The main grid splits its
        /// height 2:3, so the top row gets 40%. The setpoint tiles are 28% of the width each,
        /// placed at 11% + 10 and 61% − 10. For a width of 400 that gives x = 54 and x = 234,
        /// ending at 166 and 346, which leaves equal 54-unit margins.
        /// </summary>
        private void InitializeComponent()
        {
            var dailyScheduleDataTemplate = new DataTemplate(LoadDailyScheduleDataTemplate);
            Resources = new ResourceDictionary();
            Resources.Add("DailyScheduleDataTemplate", dailyScheduleDataTemplate);

            ScheduleContentView = new ContentView { StyleId = "ScheduleContentView" };

            var mainGrid = new Grid { BackgroundColor = (Color)FindStaticResource("BackgroundColor") };
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2, GridUnitType.Star) });
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(3, GridUnitType.Star) });

            // thermostat schedule
            var thermostatGrid = new Grid { RowSpacing = 0 };
            thermostatGrid.SetBinding(VisualElement.IsVisibleProperty, new Binding("DeviceIsSwitchProg", converter: (IValueConverter)FindStaticResource("not")));
            Grid.SetRow(thermostatGrid, 0);
            Grid.SetRowSpan(thermostatGrid, 2);
            thermostatGrid.SetBinding(VisualElement.OpacityProperty, new Binding("ProgressIsRunning", converter: (IValueConverter)FindStaticResource("busyToOpacity")));
            thermostatGrid.SetBinding(VisualElement.IsEnabledProperty, new Binding("ProgressIsRunning", converter: (IValueConverter)FindStaticResource("not")));
            thermostatGrid.RowDefinitions.Add(new RowDefinition { Height = (GridLength)FindStaticResource("HomeDashHeaderH") });
            thermostatGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(44) });
            thermostatGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });

            var headerBackground = new Grid { BackgroundColor = (Color)FindStaticResource("AppMain005Color") };
            Grid.SetRow(headerBackground, 0);
            Grid.SetRowSpan(headerBackground, 2);
            thermostatGrid.Children.Add(headerBackground);

            var canvasView = new SKCanvasView();
            canvasView.PaintSurface += OnCanvasViewEllipseSurface;
            Grid.SetRow(canvasView, 0);
            thermostatGrid.Children.Add(canvasView);

            var setpointLayout = new RelativeLayout();
            Grid.SetRow(setpointLayout, 0);
            Grid.SetRowSpan(setpointLayout, 2);

            setpointLayout.Children.Add(CreateSetpointButton("LeftButton", "SetEconomySetpointCommand"),
                Constraint.RelativeToParent(parent => parent.Width * 0.11 + 10),
                Constraint.RelativeToParent(parent => parent.Height * 0.05),
                Constraint.RelativeToParent(parent => parent.Width * 0.28),
                Constraint.RelativeToParent(parent => parent.Height * 0.9));

            setpointLayout.Children.Add(CreateSetpointButton("RightButton", "SetComfortSetpointCommand"),
                Constraint.RelativeToParent(parent => parent.Width * 0.61 - 10),
                Constraint.RelativeToParent(parent => parent.Height * 0.05),
                Constraint.RelativeToParent(parent => parent.Width * 0.28),
                Constraint.RelativeToParent(parent => parent.Height * 0.9));

            thermostatGrid.Children.Add(setpointLayout);

            var thermostatScheduleList = CreateWeekScheduleList();
            Grid.SetRow(thermostatScheduleList, 2);
            thermostatGrid.Children.Add(thermostatScheduleList);

            mainGrid.Children.Add(thermostatGrid);

            // switch schedule
            var switchGrid = new Grid();
            switchGrid.SetBinding(VisualElement.IsVisibleProperty, new Binding("DeviceIsSwitchProg"));
            Grid.SetRow(switchGrid, 0);
            Grid.SetRowSpan(switchGrid, 2);
            switchGrid.SetBinding(VisualElement.OpacityProperty, new Binding("ProgressIsRunning", converter: (IValueConverter)FindStaticResource("busyToOpacity")));
            switchGrid.SetBinding(VisualElement.IsEnabledProperty, new Binding("ProgressIsRunning", converter: (IValueConverter)FindStaticResource("not")));
            switchGrid.Children.Add(CreateWeekScheduleList());
            mainGrid.Children.Add(switchGrid);

            var pausedLabel = new Label
            {
                Style = (Style)FindStaticResource("LabelDefStyle"),
                TextColor = (Color)FindStaticResource("TextSecondaryColor"),
                VerticalOptions = LayoutOptions.End,
                HorizontalTextAlignment = TextAlignment.Center,
                TranslationY = -10,
                Margin = new Thickness(20, 0)
            };
            pausedLabel.SetBinding(Label.TextProperty, new Binding("SessionPausedMsg"));
            pausedLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("ProgressIsRunning"));
            Grid.SetRow(pausedLabel, 0);
            mainGrid.Children.Add(pausedLabel);

            var activityIndicator = new ActivityIndicator
            {
                Style = (Style)FindStaticResource("ActivityIndicatorBaseStyle"),
                VerticalOptions = LayoutOptions.Start,
                TranslationY = 10
            };
            activityIndicator.SetBinding(VisualElement.IsVisibleProperty, new Binding("ProgressIsRunning"));
            Grid.SetRow(activityIndicator, 1);
            mainGrid.Children.Add(activityIndicator);

            ScheduleContentView.Content = mainGrid;
            Content = ScheduleContentView;
        }

        /// <summary>
        /// Builds one setpoint tile whose bound properties come from buttonPrefix plus a suffix.
        /// For example, "LeftButton" binds LeftButtonIcon, LeftButtonDetail, LeftButtonTitle and
        /// LeftButtonDetailColor. Tapping the frame runs the command at commandPath.
        /// </summary>
        private View CreateSetpointButton(string buttonPrefix, string commandPath)
        {
            var buttonGrid = new Grid { RowSpacing = 0, ColumnSpacing = 0 };
            // The whole tile, including its tap, is enabled only when DeviceIsThermostatProg is
            // true.
            buttonGrid.SetBinding(VisualElement.IsEnabledProperty, new Binding("DeviceIsThermostatProg"));
            // An 8.5:1.5 split gives the framed body 85% of the tile height and the title 15%.
            buttonGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(8.5, GridUnitType.Star) });
            buttonGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1.5, GridUnitType.Star) });

            var frame = new Frame { HasShadow = false, Padding = new Thickness(5), CornerRadius = 10 };
            frame.SetBinding(VisualElement.BackgroundColorProperty, new Binding(buttonPrefix + "DetailColor"));
            Grid.SetRow(frame, 0);
            var tapGesture = new TapGestureRecognizer();
            // The command is bound rather than set directly, so it follows the page's binding
            // context.
            tapGesture.SetBinding(TapGestureRecognizer.CommandProperty, new Binding(commandPath));
            frame.GestureRecognizers.Add(tapGesture);

            var frameGrid = new Grid { RowSpacing = 5 };
            frameGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(6, GridUnitType.Star) });
            frameGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(4, GridUnitType.Star) });

            var thermostatIcon = new Image
            {
                Aspect = Aspect.AspectFit,
                VerticalOptions = LayoutOptions.Fill,
                HorizontalOptions = LayoutOptions.Center,
                Margin = new Thickness(5)
            };
            // The thermostat icon and the detail label below it show only for a thermostat
            // program.
            thermostatIcon.SetBinding(VisualElement.IsVisibleProperty, new Binding("DeviceIsThermostatProg"));
            thermostatIcon.SetBinding(Image.SourceProperty, new Binding(buttonPrefix + "Icon"));
            Grid.SetRow(thermostatIcon, 0);
            frameGrid.Children.Add(thermostatIcon);

            var detailLabel = new Label
            {
                Style = (Style)FindStaticResource("LabelDefLargeStyle"),
                TextColor = (Color)FindStaticResource("BackgroundColor"),
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.Center
            };
            detailLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("DeviceIsThermostatProg"));
            detailLabel.SetBinding(Label.TextProperty, new Binding(buttonPrefix + "Detail"));
            Grid.SetRow(detailLabel, 1);
            frameGrid.Children.Add(detailLabel);

            var switchIcon = new Image
            {
                Aspect = Aspect.AspectFit,
                VerticalOptions = LayoutOptions.Fill,
                HorizontalOptions = LayoutOptions.Center,
                Margin = new Thickness(10)
            };
            // In switch mode the detail label is hidden, so the switch icon spans both frame rows
            // and gets a larger margin.
            switchIcon.SetBinding(VisualElement.IsVisibleProperty, new Binding("DeviceIsSwitchProg"));
            switchIcon.SetBinding(Image.SourceProperty, new Binding(buttonPrefix + "Icon"));
            Grid.SetRow(switchIcon, 0);
            Grid.SetRowSpan(switchIcon, 2);
            frameGrid.Children.Add(switchIcon);

            frame.Content = frameGrid;
            buttonGrid.Children.Add(frame);

            var titleLabel = new Label
            {
                Style = (Style)FindStaticResource("LabelDefXXSmallStyle"),
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.Center
            };
            titleLabel.SetBinding(Label.TextProperty, new Binding(buttonPrefix + "Title"));
            // The title text takes the same bound color as the frame background.
            titleLabel.SetBinding(Label.TextColorProperty, new Binding(buttonPrefix + "DetailColor"));
            Grid.SetRow(titleLabel, 1);
            buttonGrid.Children.Add(titleLabel);

            return buttonGrid;
        }

        /// <summary>
        /// Each call returns a new ListView, and it is called once for each layout. Both lists bind
        /// the same item source and write selection two-way to SelectedDay.
        /// </summary>
        private ListView CreateWeekScheduleList()
        {
            var scheduleList = new ListView
            {
                ItemTemplate = (DataTemplate)FindStaticResource("DailyScheduleDataTemplate"),
                BackgroundColor = (Color)FindStaticResource("BackgroundColor"),
                SelectionMode = ListViewSelectionMode.Single,
                HasUnevenRows = true,
                SeparatorVisibility = SeparatorVisibility.None
            };
            scheduleList.SetBinding(ListView.ItemsSourceProperty, new Binding("SensorOrderedWeekSchedule"));
            scheduleList.SetBinding(ListView.SelectedItemProperty, new Binding("SelectedDay", BindingMode.TwoWay));
            return scheduleList;
        }

        /// <summary>
        /// The page dictionary is checked first. The application dictionary is then read by indexer
        /// with no existence check.
        /// </summary>
        private object FindStaticResource(string key)
        {
            if (Resources != null && Resources.TryGetValue(key, out var value))
                return value;
            return Application.Current.Resources[key];
        }

        // handler for PaintSurface cavnas
        void OnCanvasViewEllipseSurface(object sender, SKPaintSurfaceEventArgs args)
        {
            var viewModel = default(DeviceScheduleWeekViewModel);
            // The view model is obtained through App.ThisAssembly.RunSynchronized. If
            // BindingContext is not a DeviceScheduleWeekViewModel, the cast yields null and
            // nothing is painted.
            App.ThisAssembly.RunSynchronized(() => BindingContext as DeviceScheduleWeekViewModel, ref viewModel);

            if (viewModel != default(DeviceScheduleWeekViewModel))
            {

                double radiusInPixels;

                // Drawing is done entirely by the view model from the paint surface arguments.
                viewModel.PaintEllipse(args, out radiusInPixels);
            }
        }
    }
}
