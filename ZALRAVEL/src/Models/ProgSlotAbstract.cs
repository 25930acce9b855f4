/*
 * Models one run of time slots, from StartSlotIndex to EndSlotIndex inclusive, that a device
 * spends in one program, and exposes display values for binding. Times, color, icon and layout
 * sizes are computed on each read from the two indexes, the device id, the program and the hour
 * format. The index setters raise PropertyChanged for each derived property that depends on them,
 * so bindings re-read those values.
 */
using ApiService.Utility;
using ZALRAVEL.Functions;
using System.ComponentModel;
using Xamarin.Forms;

namespace ZALRAVEL.Models
{
    public class ProgSlotAbstract : INotifyPropertyChanged
    {
        e_DevId _DevId;
        byte _Program;
        int _StartSlotIndex;
        int _EndSlotIndex;
        e_TimeHourFormat _Format;

        public ProgSlotAbstract(e_DevId devId, byte program, int startSlotIndex, int endSlotIndex, e_TimeHourFormat format)
        {
            _DevId = devId;
            _Program = program;
            // Assigned through the setters, but no handler can be attached during construction, so
            // these notifications reach no one.
            StartSlotIndex = startSlotIndex;
            EndSlotIndex = endSlotIndex;
            _Format = format;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public byte Program { get => _Program; }

        public int StartSlotIndex
        {
            get => _StartSlotIndex;
            set
            {
                if (_StartSlotIndex != value)
                {
                    _StartSlotIndex = value;
                    // These names must match every getter below that reads StartSlotIndex;
                    // FooterLength depends only on EndSlotIndex, so it is not raised here.
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("StartTimeStr"));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ProportionalHeight"));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ProportionalWidth"));

                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("DetailsVisibled"));
                }
            }
        }

        public string StartTimeStr { get => TimeUtility.TimeToString(ApiTimeUtility.GetStartTime(StartSlotIndex), _Format); }

        public int EndSlotIndex
        {
            get => _EndSlotIndex;
            set
            {
                if (_EndSlotIndex != value)
                {
                    _EndSlotIndex = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("EndTimeStr"));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ProportionalHeight"));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ProportionalWidth"));

                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("FooterLength"));

                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("DetailsVisibled"));
                }
            }
        }

        public string EndTimeStr { get => TimeUtility.TimeToString(ApiTimeUtility.GetEndTime(EndSlotIndex), _Format); }

        public Color SlotColor { get => IotUtility.GetModeColor(_DevId, _Program); }

        public string SlotIcon { get => IotUtility.GetModeIcon(_DevId, _Program); }

        /// <summary>
        /// The slot count is inclusive: slots 4 to 7 give 4 slots, so the height is 4 ×
        /// PROG_SINGLE_QUARTER_HEIGHT.
        /// </summary>
        public double ProportionalHeight { get => (EndSlotIndex - StartSlotIndex + 1) * Constants.PROG_SINGLE_QUARTER_HEIGHT; }

        /// <summary>
        /// The multiply and divide by 100 cancel, so the basis is the slot count / TIME_SLOT_NUM;
        /// true makes it a relative value.
        /// </summary>
        public FlexBasis ProportionalWidth { get => new FlexBasis((EndSlotIndex - StartSlotIndex + 1) * 100f / ApiTimeUtility.TIME_SLOT_NUM / 100f, true); }

        /// <summary>
        /// Adds 20 only for the run ending on the final slot.
        /// </summary>
        public double FooterLength { get => EndSlotIndex == ApiTimeUtility.TIME_SLOT_NUM - 1 ? 20 : 0; }

        /// <summary>
        /// Hidden for runs shorter than 8 slots (slots 3 to 9 give 7, hidden). Also hidden when the
        /// device's final type is Tbd0 and the program, read as a setpoint level, is defrost.
        /// </summary>
        public bool DetailsVisibled { get => (IotUtility.GetDevFinalType(_DevId) != e_DevId.Tbd0 || !ApiUtility.SetpointLevelIsDefrost((e_SetpointLevel)_Program)) && !(EndSlotIndex - StartSlotIndex + 1 < 8); }

        public string SlotDetails { get; set; }
    }
}
