/*
 * Sets the USB mass-storage service and the sffp_mmc and sffp_sd services to demand start by
 * writing Start = 3 under HKLM. Each key has its own try block, so one failure does not skip the
 * others, and all errors are ignored.
 */
using System;
using Microsoft.Win32;

namespace BelraDex
{
    class UninstallBeldetro
    {
        static void Main(string[] args)
        {
            // Set up the directory that the Beldetro Installer is installed in:
            String rootDir = System.Environment.GetEnvironmentVariable("ProgramFiles") + "\\MELRETOR\\Beldetro Lateo\\";

            String unloadBat = rootDir + "unload.bat";
            String shell = System.Environment.GetEnvironmentVariable("ComSpec");
            String uninstallBat = rootDir + "uninstall.bat";

            RegistryKey key_USBSTOR = Registry.LocalMachine;
            RegistryKey software = Registry.LocalMachine;
            RegistryKey key_sffp_mmc = Registry.LocalMachine;
            RegistryKey key_sffp_sd = Registry.LocalMachine;
            try
            {
                // OpenSubKey returns null for a missing key, so SetValue then throws into the
                // empty catch.
                key_USBSTOR = key_USBSTOR.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\USBSTOR", true);
                // A Start value of 3 is the Windows demand (manual) start type.
                key_USBSTOR.SetValue("Start", 3);
                key_USBSTOR.Close();
            }
            catch (Exception)
            {
            }
            try
            {
                key_sffp_mmc = key_sffp_mmc.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\sffp_mmc", true);
                key_sffp_mmc.SetValue("Start", 3);
                key_sffp_mmc.Close();
            }
            catch (Exception)
            {
            }
            try
            {
                key_sffp_sd = key_sffp_sd.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\sffp_sd", true);
                key_sffp_sd.SetValue("Start", 3);
                key_sffp_sd.Close();
            }
            catch (Exception)
            {
            }
        }
    }
}
