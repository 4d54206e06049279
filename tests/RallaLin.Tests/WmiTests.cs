/*
 * Tests the KitWmi getters against a text repository of WMI class instances that a fixture writes
 * to a temp file and names in an environment variable. Each bracketed class header in the
 * repository opens one instance, and each line below it gives a typed property and its value. The
 * fixture sets the variable before any test runs, and its Dispose clears the variable and deletes
 * the file. One test points the variable at a second repository for a while and then restores it,
 * because the variable is process-wide and the other tests read the fixture's file.
 */
using System;
using System.IO;
using System.Linq;
using System.Management;
using RallaLin.OperatingSystem.Text;
using RallaLin.OperatingSystem.ToolKits;
using RallaLin.Shared.Extensions;
using Xunit;

namespace RallaLin.Tests
{
    /// <summary>
    /// Points the WMI stand-in at a repository before KitWmi's first query; KitWmi caches each
    /// class for the process, so every test here reads the same repository.
    /// </summary>
    public sealed class WmiRepositoryFixture : IDisposable
    {
        public const string Setting = "RALLALIN_WMI_REPOSITORY";
        /// <summary>
        /// GetTempFileName creates an empty file, so the repository path exists before the data is
        /// written.
        /// </summary>
        public readonly string Path = System.IO.Path.GetTempFileName();

        public WmiRepositoryFixture()
        {
            File.WriteAllText(Path, @"
[Win32_OperatingSystem]
string Caption = Microsoft Windows 11 Pro
[Win32_BIOS]
string Version = DELL   - 1072009
string Name = 1.21.0
string Manufacturer = Dell Inc.
[Win32_ComputerSystem]
string Model = Latitude 5520
string SystemSKUNumber = 0A4E#ABA
uint64 TotalPhysicalMemory = 17179869184
[Win32_Processor]
string DeviceID = CPU1
uint32 MaxClockSpeed = 1800
[Win32_Processor]
string DeviceID = CPU0
string Name = Intel(R) Core(TM) i7
uint32 MaxClockSpeed = 2400
[Win32_DiskDrive]
string DeviceID = \\.\PHYSICALDRIVE0
string Model = NVMe SSD
string MediaType = Fixed hard disk media
string SerialNumber = ABC_123
[Win32_DiskDrive]
string DeviceID = \\.\PHYSICALDRIVE1
string Model = USB Stick
string MediaType = Removable Media
string SerialNumber =
[Win32_PhysicalMemory]
string Manufacturer = Samsung
string PartNumber = M471A1K43
uint64 Capacity = 8589934592
uint16 FormFactor = 12
uint32 Speed = 3200
string DeviceLocator = DIMM A
[Win32_PhysicalMemory]
string Manufacturer = Kingston
uint16 FormFactor = 8
string DeviceLocator = DIMM B
[Win32_VideoController]
string Name = Basic Render
[Win32_VideoController]
string Name = Intel UHD
uint32 CurrentBitsPerPixel = 32
uint32 AdapterRAM = 1073741824
string PNPDeviceID = PCI\VEN_8086&DEV_9A49&SUBSYS_0A4E1028&REV_01\3&11583659&0&10
string DriverVersion = 31.0.101.4502
datetime DriverDate = 20230607000000.000000+000
[Win32_VideoController]
string Name = Remote Display
uint32 CurrentBitsPerPixel = 16
string AdapterRAM = lots
string PNPDeviceID = ROOT\DISPLAY\0000
[Win32_PnPSignedDriver]
string DeviceID = PCI\VEN_8086&DEV_9A49&SUBSYS_0A4E1028&REV_01\3&11583659&0&10
string DriverProviderName = Intel Corporation
");
            // The variable is set only after the file is fully written, so a query can never find
            // a half-written repository.
            Environment.SetEnvironmentVariable(Setting, Path);
        }

        public void Dispose()
        {
            // The variable is cleared before the file is deleted, so no later query is pointed at
            // a missing path.
            Environment.SetEnvironmentVariable(Setting, null);
            File.Delete(Path);
        }
    }

    /// <summary>
    /// IClassFixture builds one WmiRepositoryFixture and shares it across every fact in this class.
    /// </summary>
    public class WmiTests : IClassFixture<WmiRepositoryFixture>
    {
        private readonly WmiRepositoryFixture _repository;

        public WmiTests(WmiRepositoryFixture repository)
        {
            _repository = repository;
        }

        [Fact]
        public void StringGettersReadTheFirstInstanceOrFallBack()
        {
            Assert.Equal("Microsoft Windows 11 Pro", KitWmi.GetOsFriendlyName());
            Assert.Equal("DELL   - 1072009", KitWmi.GetBiosVersion());
            Assert.Equal("1.21.0", KitWmi.GetBiosName());
            Assert.Equal("Dell Inc.", KitWmi.GetBiosManuf());
            // The Win32_BIOS instance has no SerialNumber, so the getter returns the not-found
            // text.
            Assert.Equal(TextValues.NotFoundWmi, KitWmi.GetBiosSn());
            Assert.Equal("Latitude 5520", KitWmi.GetBiosModel());
            // The SKU "0A4E#ABA" is expected to come back cut at the '#'.
            Assert.Equal("0A4E", KitWmi.GetBiosSku());
            // The first processor instance has no Name.
            Assert.Equal(TextValues.NotFoundWmi, KitWmi.GetCpuInfo());
            Assert.Equal(17179869184L, KitWmi.GetRamInfo());
        }

        [Fact]
        public void CpuSpeedAndEncryptionAreQueriedEachTime()
        {
            // The expected 2400 belongs to the CPU0 instance, which is listed second, and not to
            // the first instance's 1800.
            Assert.Equal(2400L, KitWmi.GetCpuSpeed());

            // The second repository goes in the same temp folder under a GUID name, so it cannot
            // clash with the fixture's file.
            string volumes = Path.Combine(Path.GetDirectoryName(_repository.Path), Guid.NewGuid().ToString("N"));
            File.WriteAllText(volumes, string.Join("\n", new[]
            {
                Volume("C:", 1, 2), Volume("D:", uint.MaxValue, 0), Volume("E:", 0, 2), Volume("F:", 1, 1),
                Volume("G:", 1, 0), Volume("H:", 7, 1), Volume("I:", 1, 7)
            }));
            Environment.SetEnvironmentVariable(WmiRepositoryFixture.Setting, volumes);
            try
            {
                // The volumes repository has no Win32_Processor, so the result of -1 shows that
                // the speed was read again rather than cached.
                Assert.Equal(-1L, KitWmi.GetCpuSpeed());
                // Expected results: status 2 with a nonzero method gives "L", status 1 gives "U",
                // status 0 gives "N", and method 0 gives "N" even with status 2. "C:\" is matched
                // to the C: volume.
                Assert.Equal("L", KitWmi.GetEncryption(@"C:\"));
                Assert.Equal("O", KitWmi.GetEncryption("D:"));
                Assert.Equal("N", KitWmi.GetEncryption("E:"));
                Assert.Equal("U", KitWmi.GetEncryption("F:"));
                Assert.Equal("N", KitWmi.GetEncryption("G:"));
                // XTS-AES 256, like every encrypting method, is judged by its protection status.
                Assert.Equal("U", KitWmi.GetEncryption("H:"));
                // Status 7 gives "N/A", as does the letter Z:, which has no volume; "x" gives the
                // not-found text instead.
                Assert.Equal("N/A", KitWmi.GetEncryption("I:"));
                Assert.Equal("N/A", KitWmi.GetEncryption("Z:"));
                Assert.Equal(TextValues.NotFoundWmi, KitWmi.GetEncryption("x"));
            }
            finally
            {
                // The restore runs in finally, so the other tests read the fixture repository
                // again even if an assert above fails.
                Environment.SetEnvironmentVariable(WmiRepositoryFixture.Setting, _repository.Path);
                File.Delete(volumes);
            }
        }

        [Fact]
        public void SpecListsBuildOneRecordPerInstance()
        {
            var drives = KitWmi.GetDriveSpecs();
            Assert.Equal(new[] { @"\\.\PHYSICALDRIVE0", @"\\.\PHYSICALDRIVE1" }, drives.Select(d => d.DeviceId));
            Assert.Equal("Fixed hard disk media", drives[0].MediaType);
            // PHYSICALDRIVE1 has an empty SerialNumber, which is expected to read as the not-found
            // text.
            Assert.Equal(TextValues.NotFoundWmi, drives[1].Serial);

            var memory = KitWmi.GetMemorySpecs();
            Assert.Equal(2, memory.Count);
            // FormFactor 12 is expected to read as "SODIMM" and 8 as "DIMM". Model comes from
            // PartNumber, and a missing Capacity reads as -1.
            Assert.Equal("SODIMM", memory[0].FormFactor);
            Assert.Equal(8589934592L, memory[0].Capacity);
            Assert.Equal(3200L, memory[0].Speed);
            Assert.Equal("M471A1K43", memory[0].Model);
            Assert.Equal("DIMM", memory[1].FormFactor);
            Assert.Equal(-1L, memory[1].Capacity);
            Assert.Equal(TextValues.NotFoundWmi, memory[1].Model);

            var video = KitWmi.GetVideoSpecs();
            // The expected list leaves out the first controller, which is the only one with no
            // CurrentBitsPerPixel.
            Assert.Equal(new[] { "Intel UHD", "Remote Display" }, video.Select(v => v.CardName));
            Assert.Equal(1073741824L, video[0].Ram);
            // The PCI PNPDeviceID is expected to be cut after its device part, while the ROOT id
            // is kept whole. The driver text joins the version, the provider from the
            // Win32_PnPSignedDriver instance with the same DeviceID, and the short date.
            Assert.Equal(@"PCI\VEN_8086&DEV_9A49", video[0].Pnp);
            Assert.Equal("31.0.101.4502 by Intel Corporation (" + new DateTime(2023, 6, 7).ToShortDateString() + ")", video[0].Driver);
            // AdapterRAM is declared as a string ("lots") here, so it reads as -1. The missing
            // version, provider and date leave " by Unknown (Unknown)".
            Assert.Equal(-1L, video[1].Ram);
            Assert.Equal(@"ROOT\DISPLAY\0000", video[1].Pnp);
            Assert.Equal(" by Unknown (Unknown)", video[1].Driver);
        }

        [Fact]
        public void WmiPropertyValueIsTextOrNull()
        {
            // Single throws unless exactly one Win32_BIOS instance matches the WHERE filter.
            ManagementBaseObject bios = new ManagementObjectSearcher("SELECT * FROM Win32_BIOS WHERE Manufacturer='Dell Inc.'").Get().Single();
            Assert.Equal("1.21.0", bios.GetWmiPropertyValue("Name"));
            Assert.Null(bios.GetWmiPropertyValue("SerialNumber"));
            // Called on a null object, the extension method gives null rather than throwing.
            Assert.Null(((ManagementBaseObject)null).GetWmiPropertyValue("Name"));
        }

        /// <summary>
        /// Builds one Win32_EncryptableVolume section whose two values are filed under names of the
        /// form "method.output" (GetEncryptionMethod.EncryptionMethod and
        /// GetProtectionStatus.ProtectionStatus).
        /// </summary>
        private static string Volume(string letter, uint method, uint status) =>
            "[Win32_EncryptableVolume]\nstring DriveLetter = " + letter +
            "\nuint32 GetEncryptionMethod.EncryptionMethod = " + method +
            "\nuint32 GetProtectionStatus.ProtectionStatus = " + status;
    }
}
