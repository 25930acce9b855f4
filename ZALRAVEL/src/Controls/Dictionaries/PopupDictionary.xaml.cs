/*
 * Supplies the contents of the dictionary's popups and tutorial overlays. Each factory method
 * builds new content on every call. Most of them hand the work to a nested loader class, giving it
 * this dictionary as root or as the only entry of parentValues to search for resources. Two of
 * them instead create content from DataTemplates stored in this dictionary under a key. The add
 * and edit time slot popups share one layout built in code, with a SkiaSharp-painted header and
 * bindings to the popup's binding context.
 */
using ZALRAVEL.Resources;
using Syncfusion.SfPicker.XForms;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZALRAVEL.Controls.Dictionaries
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PopupDictionary : ResourceDictionary
    {
        /// <summary>
        /// Runs whenever SkiaSharp repaints a header canvas of a slot popup. The sizes in info are
        /// in pixels, so the oval scales with the canvas's pixel size.
        /// </summary>
        private void PopupOnCanvasViewEllipseSurface(object sender, SKPaintSurfaceEventArgs args)
        {
            SKImageInfo info = args.Info;
            SKSurface surface = args.Surface;
            SKCanvas canvas = surface.Canvas;
            // Clears to transparent, so outside the oval the view behind shows through.
            canvas.Clear();

            // Antialiasing smooths the oval's curved lower edge against the transparent area
            // around it.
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

        #region Popup and tutorial contents (InitializePopups)
        /// <summary>
        /// Each call creates a new loader and new views, so no instance is shared between popups.
        /// </summary>
        private object SetTargetAndSourceSetpoint_EntryContent() => new SetpointTemplate { root = this }.LoadDataTemplate();
        private object AddSlot_EntryContent() => SlotPopupContent("ConfirmAddTimeSlotCommand", false);
        private object EditSlotTemplate_EntryContent() => SlotPopupContent("ConfirmEditTimeSlotCommand", true);
        private object CopySchedulePopup() => new CopyScheduleTemplate { root = this }.LoadDataTemplate();
        private object EntryGeneralPopup_EntryContent() => new GenericEntryPopupTemplate { root = this }.LoadDataTemplate();
        /// <summary>
        /// This loader is the only one here that gets both root and parentValues.
        /// </summary>
        private object InvitationPopup() => new InvitationTemplate { root = this, parentValues = new object[] { this } }.LoadDataTemplate();
        /// <summary>
        /// The entry stored under this key must be a DataTemplate; the cast throws otherwise.
        /// </summary>
        private object BugReportPopup() => ((DataTemplate)this["LoadDataTemplate"]).CreateContent();
        private object DeletePopup() => new DeleteDeviceTemplate { root = this }.LoadDataTemplate();
        private object TutorialPopupTemplate() => ((DataTemplate)this["tutorialTemplate"]).CreateContent();

        /// <summary>
        /// The page argument is read only by TutorialAddDevicePopup; every other tutorial factory
        /// ignores it.
        /// </summary>
        private object TutorialLoginPopup(int page) => new TutorialLoginTemplate { parentValues = new object[] { this } }.LoadDataTemplate();
        private object TutorialHomePopup(int page) => LoadTutorialTemplate();
        /// <summary>
        /// Page 0 gives the overlay with two shaded bands and facing arrows. Any other page number
        /// uses TutorialAddDeviceTemplate, which is built without root or parentValues.
        /// </summary>
        private object TutorialAddDevicePopup(int page) => page == 0 ? new TutorialTemplateLoader { parentValues = new object[] { this } }.LoadDataTemplate() : new TutorialAddDeviceTemplate().LoadDataTemplate();
        private object TutorialSchedulePopup(int page) => new TutorialScheduleTemplate { parentValues = new object[] { this } }.LoadDataTemplate();
        /// <summary>
        /// TutorialArrowTemplate reads Application.Current.Resources directly, so it needs no
        /// parentValues.
        /// </summary>
        private object TutorialDailyPopup(int page) => new TutorialArrowTemplate().LoadDataTemplate();

        /// <summary>
        /// Add and edit time slot popup of the daily schedule: start and end time pickers, economy
        /// or comfort (thermostat) or on/off (switch), confirm, and delete when editing.
        /// </summary>
        private object SlotPopupContent(string confirmCommand, bool edit)
        {
            // The rows split the requested height 1 : 4 : 1.5 : 1, out of 7.5 shares, with no
            // spacing. A height of 450 gives 60 for the header, 240 for the times, 90 for the mode
            // row and 60 for the buttons.
            var grid = new Grid { RowSpacing = 0, HeightRequest = (double)FindStaticResource("PopupLargeHeighRequest") };
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(4, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1.5, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var header = new Grid();
            var canvas = new SKCanvasView();
            // Each popup gets its own canvas with the handler attached, so every header repaints
            // on its own.
            canvas.PaintSurface += PopupOnCanvasViewEllipseSurface;
            header.Children.Add(canvas);
            var title = new Label { Style = (Style)FindStaticResource("LabelDefLargeStyle"), VerticalTextAlignment = TextAlignment.Center, HorizontalTextAlignment = TextAlignment.Center };
            // The header and all bindings below use only paths, so they resolve against whatever
            // binding context the popup inherits.
            title.SetBinding(Label.TextProperty, "ItemDayToStr");
            header.Children.Add(title);
            grid.Children.Add(header, 0, 0);

            var times = new Grid { ColumnSpacing = 10, Margin = new Thickness(20, 5) };
            times.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            times.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            // Both pickers share TimesSource as their items. Each writes its selection back
            // two-way to its own property.
            times.Children.Add(TimePicker("StartTime"), 0, 0);
            times.Children.Add(TimePicker("EndTime"), 1, 0);
            grid.Children.Add(times, 0, 1);

            var modes = new Grid { ColumnSpacing = 10, Margin = new Thickness(20, 5) };
            // The mode buttons and the switch are placed in the same cell of row 2. Their
            // visibility bindings decide which of them shows.
            modes.SetBinding(VisualElement.IsVisibleProperty, "DeviceIsThermostatProg");
            modes.Children.Add(ModeButton("Left"), 0, 0);
            modes.Children.Add(ModeButton("Right"), 1, 0);
            grid.Children.Add(modes, 0, 2);
            var onOff = new Switch { HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center };
            onOff.SetBinding(VisualElement.IsVisibleProperty, "DeviceIsSwitchProg");
            onOff.SetBinding(Switch.IsToggledProperty, "SwitchButtonIsOn", BindingMode.TwoWay);
            grid.Children.Add(onOff, 0, 2);

            var buttons = new StackLayout { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center };
            // The confirm command is the path passed in by the caller, ConfirmAddTimeSlotCommand
            // or ConfirmEditTimeSlotCommand. Whether the button is enabled comes from a separate
            // binding.
            var confirm = new Button { Text = (string)new TranslateExtension { Text = "4008" }.ProvideValue(null), Style = (Style)FindStaticResource("ButtonStyle") };
            confirm.SetBinding(Button.CommandProperty, confirmCommand);
            confirm.SetBinding(VisualElement.IsEnabledProperty, "ConfirmTimeSlotEnabled");
            buttons.Children.Add(confirm);
            // Only the edit popup gets a delete button, placed to the right of confirm in the
            // horizontal stack.
            if (edit)
            {
                var delete = new Button { Text = (string)new TranslateExtension { Text = "4232" }.ProvideValue(null), Style = (Style)FindStaticResource("ButtonEmptyStyle") };
                delete.SetBinding(Button.CommandProperty, "ConfirmDeleteTimeSlotCommand");
                buttons.Children.Add(delete);
            }
            grid.Children.Add(buttons, 0, 3);
            return grid;
        }

        /// <summary>
        /// Static because it reads no dictionary resources. The picker shows two columns with its
        /// header hidden.
        /// </summary>
        private static View TimePicker(string selectedPath)
        {
            var picker = new SfPicker { ColumnCount = 2, ShowHeader = false };
            picker.SetBinding(SfPicker.ItemsSourceProperty, "TimesSource");
            picker.SetBinding(SfPicker.SelectedItemProperty, selectedPath, BindingMode.TwoWay);
            return picker;
        }

        /// <summary>
        /// The prefix builds all three binding paths. For "Left", these are LeftButtonTitle,
        /// SetLeftButtonCommand and LeftButtonSelected.
        /// </summary>
        private View ModeButton(string prefix)
        {
            var button = new Button { Style = (Style)FindStaticResource("ButtonStyle") };
            button.SetBinding(Button.TextProperty, prefix + "ButtonTitle");
            button.SetBinding(Button.CommandProperty, "Set" + prefix + "ButtonCommand");
            // The selected flag reaches Opacity only through the converter resource, so that
            // converter decides how a selected button looks.
            button.SetBinding(VisualElement.OpacityProperty, new Binding(prefix + "ButtonSelected", converter: (IValueConverter)FindStaticResource("notBusyToOpacity")));
            return button;
        }

        // Template loaders: the dictionary they belong to (root) and the objects their resources
        // are looked up in (parentValues).
        private sealed partial class SetpointTemplate { internal PopupDictionary root; }
        private sealed partial class CopyScheduleTemplate { internal PopupDictionary root; }
        private sealed partial class GenericEntryPopupTemplate { internal PopupDictionary root; }
        private sealed partial class InvitationTemplate { internal PopupDictionary root; internal object[] parentValues; }
        private sealed partial class DeleteDeviceTemplate { internal PopupDictionary root; }
        private sealed partial class TutorialLoginTemplate { internal object[] parentValues; }
        private sealed partial class TutorialScheduleTemplate { internal object[] parentValues; }
        private sealed partial class TutorialTemplateLoader { internal object[] parentValues; }

        /// <summary>
        /// Item of the copy-days device combo box: the device name.
        /// </summary>
        private sealed class DeviceNameItemTemplate
        {
            /// <summary>
            /// Must be set before LoadDataTemplate is called, because the template comes from an
            /// instance method of the dictionary.
            /// </summary>
            internal PopupDictionary root;

            internal object LoadDataTemplate() => root.CreateNameItemTemplate().CreateContent();
        }
        #endregion
    }
}
