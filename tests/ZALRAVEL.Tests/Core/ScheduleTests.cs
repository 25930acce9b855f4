using System.Linq;
using ApiService.Utility;
using MvvmCross.Logging;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using Xunit;
using ZALRAVEL.DataModels;
using ZALRAVEL.Functions;
using ZALRAVEL.Interfaces;
using ZALRAVEL.Services;
using ZALRAVEL.ViewModels;

namespace ZALRAVEL.Tests.Core
{
    /// <summary>
    /// The daily schedule page: slots added and edited through its commands land in the device's edited
    /// week, which is sent as 24 bytes a day (2 bits a quarter: 0 off, 1 economy, 3 comfort); a day is copied to
    /// other days of the same device (DeviceJobTests cover deleting a slot and copying to another device).
    /// </summary>
    public class ScheduleTests
    {
        private static T Vm<T>() where T : class =>
            (T)System.Activator.CreateInstance(typeof(T), NoPlatform<IMvxLogProvider>.Create(), NoPlatform<IMvxNavigationService>.Create(),
                MvvmCross.Mvx.IoCProvider.Resolve<IMvxMessenger>(), MvvmCross.Mvx.IoCProvider.Resolve<IPrefService>(), MvvmCross.Mvx.IoCProvider.Resolve<IUIDialog>());

        /// <summary>The daily page on the given day of the chrono, opened as the weekly page opens it.</summary>
        private static DeviceScheduleDayViewModel OpenDay(ThermostatProg chrono, e_DayOfWeek day)
        {
            Vm<DeviceScheduleWeekViewModel>().Prepare(chrono);
            chrono.WeeklyProgVolatile.SchedulingDay = day;
            var vm = Vm<DeviceScheduleDayViewModel>();
            vm.Prepare(chrono);
            return vm;
        }

        private static void Pick(DeviceScheduleDayViewModel vm, ThermostatProg chrono, int startSlot, int endSlot)
        {
            vm.StartTime = startSlot.GetTimePickerFromSlot(chrono.TimeFormat);
            vm.EndTime = endSlot.GetTimePickerFromSlot(chrono.TimeFormat);
        }

        private static byte[] Day(ThermostatProg chrono, e_DayOfWeek day) =>
            chrono.WeeklyProgVolatile.ScheduleToArray(chrono.DevId).Skip(24 * (int)day).Take(24).ToArray();

        [Fact]
        public void AddAndEditSlots()
        {
            var chrono = CoreSetup.Chrono("d00000000001", "Home");
            var vm = OpenDay(chrono, e_DayOfWeek.Tuesday);

            // Economy 06:00-08:30 (the end time is exclusive).
            vm.AddTimeSlotCommand.Execute(null);
            Pick(vm, chrono, 24, 34);
            vm.ConfirmAddTimeSlotCommand.Execute(null);
            byte[] tuesday = Day(chrono, e_DayOfWeek.Tuesday);
            Assert.Equal(new byte[] { 0, 0x55, 0x55, 0x05, 0 }, tuesday.Skip(5).Take(5).ToArray());
            Assert.Equal(new byte[24], Day(chrono, e_DayOfWeek.Monday));

            // Comfort 22:00 to midnight: an end of 00:00 closes the day.
            vm.AddTimeSlotCommand.Execute(null);
            Pick(vm, chrono, 88, 0);
            vm.SetRightButtonCommand.Execute(null);
            vm.ConfirmAddTimeSlotCommand.Execute(null);
            Assert.Equal(new byte[] { 0xFF, 0xFF }, Day(chrono, e_DayOfWeek.Tuesday).Skip(22).ToArray());

            // Tapping the economy slot and moving its end to 07:00 clears the rest of it.
            vm.SlotSelected = chrono.WeeklyProgVolatile.GetDay(e_DayOfWeek.Tuesday).DayScheduleAbstract.Single(s => s.StartSlotIndex == 24);
            Pick(vm, chrono, 24, 28);
            vm.ConfirmEditTimeSlotCommand.Execute(null);
            Assert.Equal(new byte[] { 0x55, 0, 0 }, Day(chrono, e_DayOfWeek.Tuesday).Skip(6).Take(3).ToArray());
        }

        [Fact]
        public void CopyADayToOtherDaysOfTheSameDevice()
        {
            CoreSetup.Fresh();
            var chrono = CoreSetup.Chrono("d00000000002", "Home");
            var vm = OpenDay(chrono, e_DayOfWeek.Monday);
            vm.AddTimeSlotCommand.Execute(null);
            Pick(vm, chrono, 28, 36);
            vm.SetRightButtonCommand.Execute(null);
            vm.ConfirmAddTimeSlotCommand.Execute(null);
            byte[] monday = Day(chrono, e_DayOfWeek.Monday);

            // Copy icon, tick Friday, confirm: the edited week gets it.
            vm.NavigationBarPrimaryCommand.Execute(null);
            vm.SelectDayCommand.Execute(ApiTimeUtility.DayTranslation(e_DayOfWeek.Friday));
            vm.ConfirmCopyCommand.Execute(null);
            Assert.Equal(monday, Day(chrono, e_DayOfWeek.Friday));
            Assert.Equal(new byte[24], Day(chrono, e_DayOfWeek.Thursday));
        }
    }
}
