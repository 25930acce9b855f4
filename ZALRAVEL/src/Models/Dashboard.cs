using ZALRAVEL.DataModels;
using ZALRAVEL.Services;
using ApiService.Utility;
using MITEVEX.Utility.Core;
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace ZALRAVEL.Models
{
    /// <summary>
    /// Keeps Homes in sync with the session's gateway devices: a single placeholder home when no
    /// gateway holds a device, otherwise one home per device Group, each sorted by name.
    /// </summary>
    public class Dashboard
    {
        ISessionService _SessionService;
        AddDeviceIot _AddDeviceIot;

        public Dashboard()
        {
            // Resolved once at construction, so the IoC container must already have an
            // ISessionService registered when this is created.
            _SessionService = MvvmCross.Mvx.IoCProvider.Resolve<ISessionService>();
            // One shared "+ADD DEVICE" entry is handed to every real home, so each home's list
            // starts with that same instance.
            _AddDeviceIot = new AddDeviceIot();
            this.Homes = new ObservableCollection<Home>();
        }
        
        public ObservableCollection<Home> Homes { get; private set; }

        public override string ToString()
        {
            return "[Homes=" + Homes.Count + "]";
        }

        internal void RefreshHomes()
        {
            // Any exception is logged and swallowed, leaving Homes partly updated.
            try
            { 
                int iCount = 0;
                foreach (Gateway gw in _SessionService.Gateways)
                    iCount += gw.Devices.Count;
                // With no devices at all, every real home is removed and exactly one placeholder
                // home is kept or created.
                if (iCount == 0)
                {
                    // Indexed loop because RemoveHome shrinks Homes while iterating.
                    for (int i = 0; i < Homes.Count; i++) // using foreach generates error, maybe due to deletion of items
                    {
                        Home h = Homes[i];
                        if (!h.Fake)
                        {
                            RemoveHome(h);
                            Logger.W("DASH | Removed home [" + i + "]=" + h.Name);
                            i--; // since we're deleting the item at current index we need to redo this same index value again since now all items are "pushed down" by one
                        }
                    }
                    // add a new fake home unless one is already in the list
                    Home fakeHome = Homes.FirstOrDefault(h => h.Fake);
                    if (fakeHome == null)
                    {
                        // Created without an AddDeviceIot, which is what makes the home Fake.
                        fakeHome = new Home(ApiService.Utility.ApiUtility.GetHomeFakeName(CoreApp.Customer));
                        AddHome(fakeHome);
                        Logger.W("DASH | Added fake home=" + fakeHome.Name);
                    }
                }
                else
                {
                    // Remove the fake home
                    Home fakeHome = Homes.FirstOrDefault(h => h.Fake);
                    // The placeholder must go before real homes are added, otherwise it would
                    // remain listed beside them.
                    if (fakeHome != null)
                    {
                        Logger.W("DASH | Removing fake home " + fakeHome);
                        RemoveHome(fakeHome);
                        Logger.W("DASH | Removed fake home " + fakeHome);
                    }
                    
                    // Remove disappeared devices
                    foreach (Home home in Homes)
                    {
                        // Indexed loop because devices are removed in place; the AddDeviceIot
                        // entry is never matched against gateways.
                        for (int d = 0; d < home.Devices.Count; d++)
                        {
                            if (home.Devices[d] is AddDeviceIot)
                                continue; // "+ADD DEVICE" fake device, always keep

                            // Find the "disappeared" device
                            DeviceIot device = null;
                            foreach (Gateway gw in _SessionService.Gateways)
                            {
                                foreach (DeviceIot conn in gw.Devices!)
                                {
                                    // A device moved to another Group counts as disappeared from
                                    // this home, so it is removed here and re-added under its new
                                    // home below.
                                    if (conn.DMAC == home.Devices[d].DMAC && conn.Group == home.Name) // note: checking DMAC is not enough, Group (the name of the home) changes the datamodel "sort order"!
                                    {
                                        device = home.Devices[d]; // "safe", match found. mark d found
                                        break;
                                    }
                                }
                            }

                            // if device not found in active iot gateways list, let's remove it as "disappeared"
                            if (device == null)
                            {
                                Logger.W("DASH | Removing disappeared device " + home.Devices[d].DMAC + " from home " + home);
                                home.Devices.RemoveAt(d--); // d-- since we removed this d value we need for re-check (this d value will now contain a deligated item)
                                Logger.W("DASH | Removed disappeared device from home " + home);
                            }
                        }
                    }
                    // ensure no empty Homes, i.e. Home with only one device (= the "+ADD DEVICE" virtual device)
                    for (int h = 0; h < Homes.Count; h++)
                        if (Homes[h].Devices.Count == 1)
                        {
                            Home home = Homes[h];
                            Logger.W("DASH | Removing empty home " + home);
                            // Clearing devices replaces the list, so the "+ADD DEVICE" entry goes
                            // with it.
                            RemoveHome(home); // will remove fake device also
                            h--; // we removed this h value we need for re-check
                            Logger.W("DASH | Removed empty home " + home);
                        }
                    // Add new devices
                    foreach (Gateway gw in _SessionService.Gateways)
                    {
                        // Runs after removals so that emptied or regrouped homes are rebuilt from
                        // current gateway data.
                        foreach (DeviceIot device in gw.Devices)
                        {
                            // Add home if not already created
                            Home home = Homes.FirstOrDefault(h => h.Name == device.Group);
                            if (home == null)
                            {
                                home = new Home(device.Group, _AddDeviceIot);
                                AddHome(home);
                                Logger.W("DASH | Added new home " + home);
                            }

                            // Add the device to home
                            DeviceIot devAlreadyInHome = home.FindSafeDeviceIot(device.DMAC);
                            if (devAlreadyInHome == null)
                            {
                                home.AddDevice(device);
                                Logger.W("DASH | Added new device " + device.DMAC + " to home " + home);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.E("DASH | remove home error", ex);
            }
        }

        /// <summary>
        /// Replaces the collection rather than clearing it, so bindings to the old Homes instance
        /// no longer see changes.
        /// </summary>
        internal void ClearHomes()
        {
            try
            {
                foreach (Home home in Homes)
                    home.ClearDevices();
                Homes = new ObservableCollection<Home>();
            }
            catch (Exception ex)
            {
                Logger.E("DASH | clear error", ex);
            }
        }
        #region PRIVATE   

        /// <summary>
        /// Inserts before the first home whose name sorts equal or after, keeping Homes ordered by
        /// culture-sensitive CompareTo; e.g. "B" into ["A","C"] lands at index 1.
        /// </summary>
        private void AddHome(Home home)
        {
            try
            {
                int insertIndex = Homes.Count; // default to last
                for (int h = 0; h < Homes.Count; h++) // loop
                {
                    if (home.Name.CompareTo(Homes[h].Name) <= 0)
                    {
                        insertIndex = h;
                        break; // we found our alphabetical position (by home name)
                    }
                }

                // Insert alphabetically (or add to end)
                Homes.Insert(insertIndex, home);
            }
            catch (Exception ex)
            {
                Logger.E("DASH | add home error", ex);
            }
        }

        private void RemoveHome(Home home)
        {
            try
            {
                home.ClearDevices();
                Homes.Remove(home);
            }
            catch (Exception ex)
            {
                Logger.E("DASH | remove home error", ex);
            }
        }

        #endregion
    }

    /// <summary>
    /// A home without an AddDeviceIot is the placeholder (Fake) and starts with no devices.
    /// </summary>
    public class Home
    {
        public string Name { get; }
        public bool Fake { get; }

        public ObservableCollection<DeviceIot> Devices { get; private set; }

        public Home(string name, AddDeviceIot? addDeviceIot = null)
        {
            this.Devices = new ObservableCollection<DeviceIot>();
            if (addDeviceIot != null)
                this.Devices.Add(addDeviceIot);
            Name = name;
            Fake = addDeviceIot == null;
        }

        public override string ToString()
        {
            return (Fake ? "[FAKE]" : "") + Name + " [Devices=" + Devices.Count + "]";
        }

        internal void AddDevice(DeviceIot device)
        {
            try
            {
                Logger.V("Home<{Home}>.DevicesAdd: Searching alphabetical position for device {DeviceIot}", this, device);

                // The last slot holds "+ADD DEVICE", so the default index Count-1 places new
                // devices just before it; e.g. with 3 entries the default is 2.
                int insertIndex = Devices.Count > 0 ? Devices.Count - 1 : 0; // default to last but before the (AddDevice)"+Add Device" virtual device = -1
                for (int d = 0; d < Devices.Count; d++) // loop
                {
                    // A null device Name gives a null comparison, which is never true, so such
                    // devices fall to the default position.
                    if (device.Name?.CompareTo(Devices[d].Name) <= 0)
                    {
                        insertIndex = d;
                        break; // we found our alphabetical position (by device name)
                    }
                }

                // Insert alphabetically (or add to end)
                Devices.Insert(insertIndex, device);
                Logger.V("Home<{Home}>.DevicesAdd: inserted {DeviceIot} at {Alphabetical}", this, device, insertIndex);
            }
            catch (Exception ex)
            {
                Logger.E("HOME | add device to home error", ex);
            }
        }

        internal DeviceIot? FindSafeDeviceIot(string dmac)
        {
            try
            {
                foreach (DeviceIot device in Devices)
                {
                    if (device is AddDeviceIot)
                        continue; // "+ADD DEVICE" fake device, skip

                    if (device.DMAC == dmac)
                        return device;
                }
            }
            catch (Exception ex)
            {
                Logger.E("HOME | find safe device error", ex);
            }
            return null;
        }

        internal void ClearDevices()
        {
            try
            {
                // Replaces the collection, dropping the "+ADD DEVICE" entry too; views bound to
                // the old list are not notified.
                Devices = new ObservableCollection<DeviceIot>();
            }
            catch (Exception ex)
            {
                Logger.E("HOME | clear error", ex);
            }
        }
    }
}
