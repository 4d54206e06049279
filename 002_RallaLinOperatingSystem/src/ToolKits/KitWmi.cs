/*
 * Reads hardware and system details from WMI, plus one registry value for the OS name, and returns
 * them as strings, numbers or lists of spec records. Each WMI class is queried once per process on
 * first use, and its result collection is kept in a static field. Later calls, including calls
 * from other getters that read the same class, re-enumerate that cached collection instead of
 * querying again. Scalar getters read the first instance only and fall back to
 * TextValues.NotFoundWmi or -1. List getters build DriveSpecs, MemorySpecs and VideoSpecs records
 * with null machine and record ids. Encryption status and CPU speed are queried fresh on every
 * call.
 */
using RallaLin.OperatingSystem.Objects;
using RallaLin.OperatingSystem.Text;
using RallaLin.Shared.Extensions;
using RallaLin.Shared.ToolKits;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;

namespace RallaLin.OperatingSystem.ToolKits
{
    public static class KitWmi
    {
        /// <summary>
        /// Result caches, one per WMI class, each filled on first use and never cleared, so values
        /// reflect the machine as it was at the first query in this process. _wmiBios is shared by
        /// the version, name, manufacturer and serial getters; _wmiComputerSystem is shared by the
        /// model, SKU and RAM getters.
        /// </summary>
        private static ManagementObjectCollection _wmiBios;
        private static ManagementObjectCollection _wmiComputerSystem;
        private static ManagementObjectCollection _wmiProcessor;
        private static ManagementObjectCollection _wmiOperatingSystem;
        private static ManagementObjectCollection _wmiPhysicalMemory;
        private static ManagementObjectCollection _wmiDiskDrive;
        private static ManagementObjectCollection _wmiVideoController;

        public static string GetOsFriendlyName()
        {
            // Stays as the result when the query returns no instance or the first instance has no
            // Caption.
            var tgtValue = TextValues.NotFoundWmi;
            try
            {
                if (_wmiOperatingSystem == null)
                {
                    var searcher = new ManagementObjectSearcher(@"SELECT * FROM Win32_OperatingSystem");
                    _wmiOperatingSystem = searcher.Get();
                }

                // ReSharper disable once UseNegatedPatternMatching
                foreach (var wmiObj in _wmiOperatingSystem)
                {
                    // Only the first instance is read: a null Caption breaks out and keeps the
                    // default, and a value breaks out after one assignment.
                    if (wmiObj["Caption"] == null)
                        break;
                    tgtValue = (wmiObj["Caption"]).ToString();
                    break;
                }
            }
            catch
            {
                // Log But Do Nothing
                tgtValue = TextValues.NotFoundWmi;
            }
            return tgtValue;
        }
        /// <summary>
        /// Reads the product name from the registry instead of WMI. On failure it returns
        /// NotFoundValue rather than NotFoundWmi, so callers can tell which source failed.
        /// </summary>
        public static string GetOsFriendlyNameAlternate()
        {
            try
            {
                return KitRegistry.GetRegistryValue(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows NT", "CurrentVersion", "ProductName", RegistryView.Default);
            }
            catch (Exception)
            {
                return TextValues.NotFoundValue;
            }
        }
        public static string GetBiosVersion()
        {
            var tgtValue = TextValues.NotFoundWmi;
            try
            {
                // Whichever BIOS getter runs first fills _wmiBios for all the others; the query is
                // identical in each, so the order of calls does not matter.
                if (_wmiBios == null)
                {
                    var searcher = new ManagementObjectSearcher(@"SELECT * FROM Win32_BIOS");
                    _wmiBios = searcher.Get();
                }

                // ReSharper disable once UseNegatedPatternMatching
                foreach (var wmiObj in _wmiBios)
                {
                    if (wmiObj["Version"] == null)
                        break;
                    tgtValue = (wmiObj["Version"]).ToString();
                    break;
                }
            }
            catch
            {
                // Log But Do Nothing
                tgtValue = TextValues.NotFoundWmi;
            }
            return tgtValue;
        }
        public static string GetBiosName()
        {
            var tgtValue = TextValues.NotFoundWmi;
            try
            {
                if (_wmiBios == null)
                {
                    var searcher = new ManagementObjectSearcher(@"SELECT * FROM Win32_BIOS");
                    _wmiBios = searcher.Get();
                }

                // ReSharper disable once UseNegatedPatternMatching
                foreach (var wmiObj in _wmiBios)
                {
                    if (wmiObj["Name"] == null)
                        break;
                    tgtValue = (wmiObj["Name"]).ToString();
                    break;
                }
            }
            catch
            {
                // Log But Do Nothing
                tgtValue = TextValues.NotFoundWmi;
            }
            return tgtValue;
        }
        /// <summary>
        /// Reads Model from Win32_ComputerSystem, not Win32_BIOS, and shares that cache with
        /// GetBiosSku and GetRamInfo.
        /// </summary>
        public static string GetBiosModel()
        {
            var tgtValue = TextValues.NotFoundWmi;
            try
            {
                if (_wmiComputerSystem == null)
                {
                    var searcher = new ManagementObjectSearcher(@"SELECT * FROM Win32_ComputerSystem");
                    _wmiComputerSystem = searcher.Get();
                }

                // ReSharper disable once UseNegatedPatternMatching
                foreach (var wmiObj in _wmiComputerSystem)
                {
                    if (wmiObj["Model"] == null)
                        break;
                    tgtValue = (wmiObj["Model"]).ToString();
                    break;
                }
            }
            catch
            {
                // Log But Do Nothing
                tgtValue = TextValues.NotFoundWmi;
            }
            return tgtValue;
        }
        public static string GetBiosManuf()
        {
            var tgtValue = TextValues.NotFoundWmi;
            try
            {
                if (_wmiBios == null)
                {
                    var searcher = new ManagementObjectSearcher(@"SELECT * FROM Win32_BIOS");
                    _wmiBios = searcher.Get();
                }

                // ReSharper disable once UseNegatedPatternMatching
                foreach (var wmiObj in _wmiBios)
                {
                    if (wmiObj["Manufacturer"] == null)
                        break;
                    tgtValue = (wmiObj["Manufacturer"]).ToString();
                    break;
                }
            }
            catch
            {
                // Log But Do Nothing
                tgtValue = TextValues.NotFoundWmi;
            }
            return tgtValue;
        }
        public static string GetBiosSku()
        {
            var tgtValue = TextValues.NotFoundWmi;
            try
            {
                if (_wmiComputerSystem == null)
                {
                    var searcher = new ManagementObjectSearcher(@"SELECT * FROM Win32_ComputerSystem");
                    _wmiComputerSystem = searcher.Get();
                }

                // ReSharper disable once UseNegatedPatternMatching
                foreach (var wmiObj in _wmiComputerSystem)
                {
                    if (wmiObj["SystemSKUNumber"] == null)
                        break;
                    // Keeps only the text before the first '#'. For example, ABC123#XYZ gives
                    // ABC123, and a value without '#' is returned whole.
                    tgtValue = (wmiObj["SystemSKUNumber"]).ToString().Split('#')[0];
                    break;
                }
            }
            catch
            {
                // Log But Do Nothing
                tgtValue = TextValues.NotFoundWmi;
            }
            return tgtValue;
        }
        public static string GetCpuInfo()
        {
            var tgtValue = TextValues.NotFoundWmi;
            try
            {
                if (_wmiProcessor == null)
                {
                    var searcher = new ManagementObjectSearcher(@"root\CIMV2", @"SELECT * FROM Win32_Processor");
                    _wmiProcessor = searcher.Get();
                }

                // ReSharper disable once UseNegatedPatternMatching
                foreach (var wmiObj in _wmiProcessor)
                {
                    if (wmiObj["Name"] == null)
                        break;
                    // A direct cast rather than ToString, so a non-string Name throws
                    // InvalidCastException, which the catch turns into NotFoundWmi.
                    tgtValue = (string)wmiObj["Name"];
                    break;
                }
            }
            catch
            {
                // Log But Do Nothing
                tgtValue = TextValues.NotFoundWmi;
            }
            return tgtValue;
        }
        /// <summary>
        /// Returns total physical memory from Win32_ComputerSystem, or -1 when no instance has a
        /// value. There is no try block here, so a failed query propagates to the caller instead of
        /// producing a fallback.
        /// </summary>
        public static long GetRamInfo()
        {
            if (_wmiComputerSystem == null)
            {
                var searcher = new ManagementObjectSearcher(@"SELECT * FROM Win32_ComputerSystem");
                _wmiComputerSystem = searcher.Get();
            }

            // ReSharper disable once UseNegatedPatternMatching
            foreach (var wmiObj in _wmiComputerSystem)
            {
                // Unlike the string getters, a null value moves on to the next instance rather
                // than stopping.
                if (wmiObj["TotalPhysicalMemory"] == null) continue;
                double value;
                // A parse failure leaves value at 0, so an unparsable value returns 0, not -1; the
                // cast to long truncates toward zero.
                double.TryParse((wmiObj)["TotalPhysicalMemory"].ToString(), out value);
                return (long)value;
            }

            return -1;
        }
        /// <summary>
        /// Reads MaxClockSpeed only for the processor with DeviceID CPU0, creating a fresh object
        /// on every call with no cache.
        /// </summary>
        public static long GetCpuSpeed()
        {
            uint speed = 0;

            try
            {
                var management = new ManagementObject("Win32_Processor.DeviceID='CPU0'");
                // Unboxing cast: MaxClockSpeed must arrive as a uint, or the catch returns -1.
                if (management["MaxClockSpeed"] != null) speed = (uint)management["MaxClockSpeed"];
                management.Dispose();
            }
            catch
            {
                return -1;
            }
            // A zero or missing speed and a failed read both return -1, so callers see a single
            // not-found value.
            if (speed == 0) return -1;
            return speed;
        }
        public static string GetBiosSn()
        {
            var tgtValue = TextValues.NotFoundWmi;
            try
            {
                if (_wmiBios == null)
                {
                    var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_BIOS");
                    _wmiBios = searcher.Get();
                }

                // ReSharper disable once UseNegatedPatternMatching
                foreach (var wmiObj in _wmiBios)
                {
                    if (wmiObj["SerialNumber"] == null)
                        break;
                    tgtValue = (wmiObj["SerialNumber"]).ToString();
                    break;
                }
            }
            catch
            {
                tgtValue = TextValues.NotFoundWmi;
            }
            return tgtValue;
        }
        /// <summary>
        /// Returns a one-letter status for the volume whose drive letter begins driveLetter: N for
        /// no encryption or unprotected, U for unlocked, L for locked. It returns NotFoundWmi on
        /// any exception, and N/A when no volume matches or its protection status falls outside the
        /// handled cases.
        /// </summary>
        public static string GetEncryption(string driveLetter)
        {
            /* 
             * Reference Ids (e_proctstatus)
             */
            const uint e_UNEN = 0;
            const uint e_UNLOCKED = 1;
            const uint e_LOCKED = 2;
            /* 
             * Reference Ids (e_encrmethid)
             */
            const uint Aes128WithDiff = 1;
            const uint EncryptNone = 0;
            const uint EncryptMax = uint.MaxValue;

            try
            {
                // Win32_EncryptableVolume lives in this namespace rather than root\CIMV2, so it
                // needs its own scope.
                var scope = new ManagementScope(@"root\CIMV2\Security\MicrosoftVolumeEncryption");

                // Only the first two characters of driveLetter are used, so C:\ and C: both
                // query DriveLetter='C:'. Backslashes and single quotes are escaped for the WQL
                // string literal. A null driveLetter, or one shorter than two characters, throws,
                // and the catch returns NotFoundWmi.
                using (var searcher = new ManagementObjectSearcher(scope, new ObjectQuery("Select * from Win32_EncryptableVolume Where DriveLetter='" + driveLetter.Substring(0, 2).Replace("\\", "\\\\").Replace("'", "\\'") + "'")))
                {
                    foreach (var volume in searcher.Get())
                    {
                        // Protection status is fetched before the method is checked, although it
                        // is read only for an encrypting method.
                        var protectionResult = ((ManagementObject)volume).InvokeMethod("GetProtectionStatus", null, null);
                        var encryptionMethod = (uint)((ManagementObject)volume).InvokeMethod("GetEncryptionMethod", null, null)["EncryptionMethod"];

                        if (encryptionMethod == EncryptNone) return "N";
                        if (encryptionMethod == EncryptMax) return "O";
                        // Every method from Aes128WithDiff upward (AES with or without diffuser,
                        // hardware, XTS-AES) reaches the protection-status switch. A status
                        // outside 0 to 2 falls through to the next matching volume and finally
                        // to N/A.
                        if (encryptionMethod >= Aes128WithDiff)
                        {
                            var protectionStatus = (uint)protectionResult["ProtectionStatus"];

                            switch (protectionStatus)
                            {
                                case e_UNEN:
                                    return "N";
                                case e_UNLOCKED:
                                    return "U";
                                case e_LOCKED:
                                    return "L";
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                return TextValues.NotFoundWmi;
            }

            return "N/A";
        }
        /// <summary>
        /// Lists every Win32_DiskDrive instance as a DriveSpecs. An empty list means no drives were
        /// returned, while null means an exception interrupted the scan and discarded any drives
        /// already collected.
        /// </summary>
        public static List<DriveSpecs> GetDriveSpecs()
        {
            var drives = new List<DriveSpecs>();
            try
            {
                if (_wmiDiskDrive == null)
                {
                    var searcher = new ManagementObjectSearcher("Select * from Win32_DiskDrive");
                    _wmiDiskDrive = searcher.Get();
                }

                // ReSharper disable once UseNegatedPatternMatching
                foreach (var wmiObj in _wmiDiskDrive)
                {
                    // Records are built with null machine and drive ids, and each WMI property
                    // goes through TryToString with NotFoundWmi as its argument.
                    var drv = new DriveSpecs(null, null)
                    {
                        DeviceId = wmiObj["DeviceID"].TryToString(TextValues.NotFoundWmi),
                        Model = wmiObj["Model"].TryToString(TextValues.NotFoundWmi),
                        MediaType = wmiObj["MediaType"].TryToString(TextValues.NotFoundWmi),
                        Serial = wmiObj["SerialNumber"].TryToString(TextValues.NotFoundWmi)
                    };
                    drives.Add(drv);
                }
            }
            catch
            {
                drives = null;
            }
            return drives;
        }
        /// <summary>
        /// Same contract as GetDriveSpecs: one MemorySpecs per Win32_PhysicalMemory instance, or
        /// null if anything throws.
        /// </summary>
        public static List<MemorySpecs> GetMemorySpecs()
        {
            var tgtSpecs = new List<MemorySpecs>();
            try
            {
                if (_wmiPhysicalMemory == null)
                {
                    var searcher = new ManagementObjectSearcher("Select * from Win32_PhysicalMemory");
                    _wmiPhysicalMemory = searcher.Get();
                }

                // ReSharper disable once UseNegatedPatternMatching
                tgtSpecs.AddRange(from ManagementBaseObject obj in _wmiPhysicalMemory
                                  select new MemorySpecs(null, null)

                                  {
                                      // The query is enumerated inside AddRange within the try, so
                                      // a failure on any module is caught and the whole result
                                      // becomes null. PartNumber fills Model, the raw FormFactor
                                      // text goes through KitConversion.ConvertFormFactor, and
                                      // Capacity and Speed pass -1 to TryToLong.
                                      Manufacturer = obj["Manufacturer"].TryToString(TextValues.NotFoundWmi),
                                      Model = obj["PartNumber"].TryToString(TextValues.NotFoundWmi),
                                      Sku = obj["SKU"].TryToString(TextValues.NotFoundWmi),
                                      Capacity = obj["Capacity"].TryToLong(-1),
                                      FormFactor = KitConversion.ConvertFormFactor(obj["FormFactor"].TryToString(TextValues.NotFoundWmi)),
                                      Speed = obj["Speed"].TryToLong(-1),
                                      Slot = obj["DeviceLocator"].TryToString(TextValues.NotFoundWmi),
                                      Serial = obj["SerialNumber"].TryToString(TextValues.NotFoundWmi)
                                  });
            }
            catch (Exception)
            {
                tgtSpecs = null;
            }
            return tgtSpecs;
        }
        /// <summary>
        /// Builds one VideoSpecs per controller that reports a current colour depth. Unlike the
        /// drive and memory lists, an exception here is swallowed and the controllers already added
        /// are returned, so the list may be partial but is never null.
        /// </summary>
        public static List<VideoSpecs> GetVideoSpecs()
        {
            var tgtSpecs = new List<VideoSpecs>();
            try
            {
                if (_wmiVideoController == null)
                {
                    var searcher = new ManagementObjectSearcher("Select * from Win32_VideoController");
                    _wmiVideoController = searcher.Get();
                }

                // ReSharper disable once UseNegatedPatternMatching
                foreach (var v in _wmiVideoController.Cast<ManagementObject>())
                {
                    // Controllers with no CurrentBitsPerPixel value are skipped entirely and
                    // produce no record.
                    if (v.Properties["CurrentBitsPerPixel"] == null ||
                        v.Properties["CurrentBitsPerPixel"].Value == null) continue;
                    var vid = new VideoSpecs(null, null)
                    {
                        CardName = v["Name"]?.ToString()
                    };

                    #region RAM Check
                    try
                    {
                        // A null AdapterRAM leaves Ram at 0, while a value that fails conversion
                        // sets -1, so the two cases stay distinguishable.
                        if (v.GetPropertyValue("AdapterRAM") != null)
                        {
                            vid.Ram = Convert.ToInt64(v["AdapterRAM"].ToString());
                        }
                    }
                    catch
                    {
                        vid.Ram = -1;
                    }
                    #endregion RAM Check

                    #region Driver Info
                    // Local Lookups for PNP and Driver Version
                    var pnp = v["PNPDeviceID"]?.ToString();
                    // Cuts the PNP id at the first &S or &R; for example,
                    // PCI\VEN_1&DEV_2&SUBSYS_3&REV_04\5&6 becomes PCI\VEN_1&DEV_2. A null or blank
                    // id is stored unchanged, and the driver lookup below still uses the uncut id.
                    vid.Pnp = !string.IsNullOrWhiteSpace(pnp) ? pnp.Split(new[] { "&S", "&R" }, StringSplitOptions.RemoveEmptyEntries)[0] : pnp;
                    var driverVersion = v["DriverVersion"]?.ToString();

                    // Vars
                    var provider = TextValues.Unknown;
                    var date = TextValues.Unknown;

                    // Driver & Date
                    try
                    {
                        // Matches the full PNP id, with backslashes and double quotes escaped for
                        // the WQL literal. A null id throws on Replace and leaves provider as
                        // Unknown. If several drivers match, the last one's provider is kept, and
                        // a null provider name throws and resets it to Unknown.
                        using (var searchDriver = new ManagementObjectSearcher("select * from Win32_PnPSignedDriver WHERE DeviceID=\"" + pnp.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""))
                        using (var drivers = searchDriver.Get())
                        {
                            foreach (var drv in drivers.Cast<ManagementObject>())
                            {
                                provider = drv["DriverProviderName"].ToString();
                            }
                        }
                    }
                    catch
                    {
                        provider = TextValues.Unknown;
                    }

                    try
                    {
                        // DriverDate is a DMTF datetime string; a null or malformed value throws
                        // and gives Unknown. The short date format follows the current culture.
                        date = ManagementDateTimeConverter.ToDateTime(v["DriverDate"]?.ToString()).ToShortDateString();
                    }
                    catch
                    {
                        date = TextValues.Unknown;
                    }

                    // Produces version by provider (date), for example 1.2.3 by Unknown (Unknown);
                    // a null version concatenates as empty text.
                    vid.Driver = driverVersion + @" by " + provider + @" (" + date + @")";
                    #endregion Driver Info

                    tgtSpecs.Add(vid);
                }
            }
            catch (Exception)
            {
                // ignored
            }
            return tgtSpecs;
        }
    }
}
