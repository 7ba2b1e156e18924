/*
 * Switches USB mass storage on or off machine-wide and keeps that choice applied as hardware
 * arrives. EnableUSB and DisableUSB record the mode in usbAction, write the USBSTOR service start
 * value and the Deny_All removable-storage policy under HKLM, enable or disable matching Plug and
 * Play devices through WMI (ejecting USB drives first when disabling), then restart a WMI watcher.
 * Each new Win32_USBHub instance fires DeviceInserted, which repeats the device step for the
 * stored mode. Progress and errors go to a shared static list that callers drain with GetLogs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using System.Management;
using System.IO;

namespace ZaldaTec.USB
{
    class InfoUSB
    {
        /// <summary>
        /// Values for usbAction; WAIT is also its starting value, since a static int starts at 0,
        /// so until EnableUSB or DisableUSB runs DeviceInserted only logs.
        /// </summary>
        public const int USB_ACTION_WAIT = 0;
        public const int USB_ACTION_ENABLED = 1;
        public const int USB_ACTION_DISABLED = 2;
        public static int usbAction;

        /// <summary>
        /// The single live hub-arrival watcher; ActionUSBStart replaces it and ActionUSBStop stops
        /// it and sets it to null.
        /// </summary>
        public static ManagementEventWatcher watcher;

        /// <summary>
        /// Collects the log lines until GetLogs hands them out.
        /// </summary>
        private static List<string> usbLogs = new List<string>();

        /// <summary>
        /// Returns a copy of the pending lines and empties the shared list, so each line is handed
        /// out once; a call with nothing new logged returns an empty list.
        /// </summary>
        public static List<string> GetLogs()
        {
            if (usbLogs != null)
            {
                List<string> logs = usbLogs.ToList();
                usbLogs.Clear();
                return logs;
            }
            else
                return null;
        }

        /// <summary>
        /// Ejects in two passes: removable volumes found by DriveInfo, then volumes on USB or
        /// external disks found through WMI.
        /// </summary>
        public static void EjectAll()
        {
            EjectPendrive();
            EjectExternalHD();
        }

        private static void EjectPendrive()
        {
            try
            {
                // Only Removable drives that are ready are taken; a removable slot with no media
                // has IsReady false and is skipped.
                var pen = DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Removable && d.IsReady);
                if (usbLogs != null)
                    usbLogs.Add("Procurando Pendrives...");
                foreach (DriveInfo drive in pen)
                {
                    if (usbLogs != null)
                        usbLogs.Add("* Pendrive: " + drive.Name);
                    try
                    {
                        // DriveInfo names have the root form with a trailing backslash, such as
                        // E:\, while the WMI pass below passes names such as E:. A failure on one
                        // drive is logged and the loop moves on.
                        RemoveDriveTools.RemoveDrive(drive.Name);
                    }
                    catch (Exception ex)
                    {
                        if (usbLogs != null)
                            usbLogs.Add("Pendrive error: " + ex.Message);
                    }
                }
                if (usbLogs != null)
                    usbLogs.Add("Fim Pendrives");
            }
            catch (Exception ex)
            {
                if (usbLogs != null)
                    usbLogs.Add("Erro: " + ex.Message);
            }
        }

        public static void EjectExternalHD()
        {
            try
            {
                // Matches disks whose interface is USB or whose media type starts with External
                // hard disk, then walks disk to partition to logical disk to reach drive letters;
                // logical disks without a Name are skipped.
                ManagementObjectSearcher diskQuery = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive WHERE InterfaceType='USB' or MediaType like 'External hard disk%'");
                if (usbLogs != null)
                    usbLogs.Add("Procurando HDs...");
                foreach (ManagementObject disk in diskQuery.Get())
                {
                    foreach (ManagementObject partition in disk.GetRelated("Win32_DiskPartition"))
                    {
                        foreach (ManagementObject logical in partition.GetRelated("Win32_LogicalDisk"))
                        {
                            var drive = (logical["Name"] != null) ? logical["Name"].ToString() : null;
                            if (drive != null)
                            {
                                if (usbLogs != null)
                                    usbLogs.Add("* HD: " + drive);

                                try
                                {
                                    RemoveDriveTools.RemoveDrive(drive);
                                }
                                catch (Exception ex)
                                {
                                    if (usbLogs != null)
                                        usbLogs.Add("HD error: " + ex.Message);
                                }
                            }
                        }
                    }
                }
                if (usbLogs != null)
                    usbLogs.Add("Fim HDs");
            }
            catch (Exception ex)
            {
                if (usbLogs != null)
                    usbLogs.Add("Erro: " + ex.Message);
            }
        }

        /// <summary>
        /// The mode is set before the other steps, so an arrival caught by the still-running
        /// previous watcher already applies the new mode; exceptions are swallowed, leaving the log
        /// as the only sign of a failed step.
        /// </summary>
        public static void EnableUSB()
        {
            try
            {
                usbAction = USB_ACTION_ENABLED;

                ChangeUSBStor(false);
                ChangeUSBPolice(false);
                ChangeDriverUSBSTOR(false);

                ActionUSBStart();
                if (usbLogs != null)
                    usbLogs.Add("USB habilitada");
            }
            catch { }
        }

        /// <summary>
        /// Mirror of EnableUSB with every setting reversed; its driver step also ejects USB drives
        /// before disabling devices.
        /// </summary>
        public static void DisableUSB()
        {
            try
            {
                usbAction = USB_ACTION_DISABLED;

                ChangeUSBStor(true);
                ChangeUSBPolice(true);
                ChangeDriverUSBSTOR(true);

                ActionUSBStart();
                if (usbLogs != null)
                    usbLogs.Add("USB desabilitada");
            }
            catch { }
        }

        /// <summary>
        /// Writes the USBSTOR service Start value: 3 lets the driver load on demand, 4 marks it
        /// disabled. A missing key means nothing is written; without write access to HKLM the
        /// exception is swallowed.
        /// </summary>
        private static void ChangeUSBStor(bool disable)
        {
            try
            {
                RegistryKey USBSTOR = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\USBSTOR", true);
                if (USBSTOR != null)
                {
                    if (disable == false)
                        USBSTOR.SetValue("Start", 3, RegistryValueKind.DWord);
                    else
                        USBSTOR.SetValue("Start", 4, RegistryValueKind.DWord);
                    USBSTOR.Close();
                }
            }
            catch { }
        }

        /// <summary>
        /// Ensures the RemovableStorageDevices policy key exists so ChangeUSBPolice can open it;
        /// CreateSubKey also succeeds when the key is already there. If the parent Windows policies
        /// key is absent, nothing is created and the policy step is skipped.
        /// </summary>
        private static void CreateUSBPolice()
        {
            try
            {
                using (RegistryKey windowsPolicies = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Policies\\Microsoft\\Windows", true))
                {
                    if (windowsPolicies == null)
                        return;
                    RegistryKey removable = windowsPolicies.CreateSubKey("RemovableStorageDevices");
                    if (removable != null)
                        removable.Close();
                }
            }
            catch { }
        }

        private static void ChangeUSBPolice(bool disable)
        {
            try
            {
                CreateUSBPolice();

                // Deny_All 1 sets the deny-all removable storage policy and 0 clears it.
                RegistryKey DenyAll = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Policies\\Microsoft\\Windows\\RemovableStorageDevices", true);
                if (DenyAll != null)
                {
                    if (disable == false)
                        DenyAll.SetValue("Deny_All", 0, RegistryValueKind.DWord);
                    else
                        DenyAll.SetValue("Deny_All", 1, RegistryValueKind.DWord);
                    DenyAll.Close();
                }
            }
            catch { }
        }

        /// <summary>
        /// Applies the mode to each WMI Plug and Play entity of class USB whose upper-cased Name or
        /// DeviceID contains STORAGE DEVICE or USBSTOR; other entities are only logged, in lower
        /// case.
        /// </summary>
        private static void ChangeDriverUSBSTOR(bool disable)
        {
            // Disabling ejects mounted drives first, so volumes are removed before their device is
            // disabled.
            if (disable == true)
            {
                EjectAll();
            }

            try
            {
                ManagementObjectSearcher moSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity WHERE PNPClass = 'USB'");
                foreach (ManagementObject device in moSearcher.Get())
                {
                    var driverName = (device["Name"] != null) ? device["Name"].ToString() : null;
                    var driverDeviceID = (device["DeviceID"] != null) ? device["DeviceID"].ToString() : null;

                    if (driverName != null)
                        driverName = driverName.ToUpper();
                    else
                        driverName = "";

                    if (driverDeviceID != null)
                        driverDeviceID = driverDeviceID.ToUpper();
                    else
                        driverDeviceID = "";

                    if (driverName.Contains("STORAGE DEVICE") || driverDeviceID.Contains("STORAGE DEVICE") || driverName.Contains("USBSTOR") || driverDeviceID.Contains("USBSTOR"))
                    {
                        if (usbLogs != null)
                            usbLogs.Add(driverName + " " + driverDeviceID);
                        try
                        {
                            var driverStatus = (device["Status"] != null) ? device["Status"].ToString() : null;
                            // Maps Status to a local code: OK gives 3, Error gives 4, anything
                            // else, including a missing Status, stays 0. For example a device
                            // reporting Degraded stays 0, so it gets Disable when disabling and
                            // Enable when enabling.
                            int statusAuxiliar = 0;
                            if (driverStatus != null)
                            {
                                if (driverStatus == "OK")
                                    statusAuxiliar = 3;
                                else if (driverStatus == "Error")
                                    statusAuxiliar = 4;
                            }
                            if (disable == true)
                            {
                                // Disable is skipped only for devices already reporting Error, and
                                // Enable below only for devices reporting OK; a failed call is
                                // logged and the loop continues.
                                if (statusAuxiliar == 0 || statusAuxiliar == 3)
                                    device.InvokeMethod("Disable", null);
                            }
                            else
                            {
                                if (statusAuxiliar == 0 || statusAuxiliar == 4)
                                    device.InvokeMethod("Enable", null);
                            }
                        }
                        catch (Exception ex)
                        {
                            if (usbLogs != null)
                                usbLogs.Add("Erro: " + ex.Message);
                        }
                    }
                    else
                    {
                        if (usbLogs != null)
                            usbLogs.Add(("* " + driverName + " " + driverDeviceID).ToLower());
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Stop errors are ignored and the field is cleared either way, so a later ActionUSBStart
        /// always builds a fresh watcher.
        /// </summary>
        public static void ActionUSBStop()
        {
            if (watcher != null)
                try
                {
                    watcher.Stop();
                }
                catch
                {
                }

            watcher = null;
        }

        private static void ActionUSBStart()
        {
            try
            {
                // WITHIN 2 makes WMI poll every 2 seconds for new Win32_USBHub instances, so an
                // insertion can be noticed up to about 2 seconds late.
                var query = new WqlEventQuery("SELECT * FROM __InstanceCreationEvent WITHIN 2 WHERE TargetInstance ISA 'Win32_USBHub'");
                // Stopping the previous watcher first keeps only one watcher running across
                // repeated Enable and Disable calls.
                ActionUSBStop();
                watcher = new ManagementEventWatcher(query);
                watcher.EventArrived += new EventArrivedEventHandler(DeviceInserted);
                watcher.Start();
            }
            catch (Exception ex)
            {
                if (usbLogs != null)
                    usbLogs.Add("Erro: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs on each hub arrival and reapplies the stored mode; when disabled this ejects USB
        /// drives again and disables the matching devices present at that moment.
        /// </summary>
        private static void DeviceInserted(object sender, EventArrivedEventArgs e)
        {
            if (usbLogs != null)
                usbLogs.Add("Espetou USB");

            if (usbAction == USB_ACTION_DISABLED)
                ChangeDriverUSBSTOR(true);
            else if (usbAction == USB_ACTION_ENABLED)
                ChangeDriverUSBSTOR(false);
        }
    }
}
