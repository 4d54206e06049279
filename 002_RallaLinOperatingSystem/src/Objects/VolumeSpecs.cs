/*
 * Holds one volume's ids, drive letter, name, encryption flag and space figures as a record that
 * reports changes through NotifyingObject's SetField. The constructor assigns both ids through
 * their setters, so they pass through SetField like any later change. AssessmentGuid is a plain
 * field and bypasses SetField entirely.
 */
using System.Runtime.CompilerServices;
using RallaLin.Shared.Objects;

namespace RallaLin.OperatingSystem.Objects
{
    public class VolumeSpecs : NotifyingObject
    {
        private string _driveGuid;
        private string _letter;
        private string _volume;
        /// <summary>
        /// Nullable, so encryption can be left as neither true nor false.
        /// </summary>
        private bool? _encrypted;
        private long _freeSpace;
        private long _usedSpace;
        private long _totalSpace;
        private bool _isSystem;
        private bool _isData;
        private string _machGuid;
        public string AssessmentGuid;
        public string MachGuid { get => _machGuid; set => SetField(ref _machGuid, value, nameof(MachGuid)); }
        public string DriveGuid { get => _driveGuid; set => SetField(ref _driveGuid, value, nameof(DriveGuid)); }
        public string Letter { get => _letter; set => SetField(ref _letter, value, nameof(Letter)); }
        public string Volume { get => _volume; set => SetField(ref _volume, value, nameof(Volume)); }
        public VolumeSpecs(string machGuid, string drvGuid)
        {
            DriveGuid = drvGuid;
            MachGuid = machGuid;
        }
        /// <summary>
        /// These setters pass no property name to SetField, unlike the string properties above.
        /// </summary>
        public bool? Encrypted { get => _encrypted; set => SetField(ref _encrypted, value); }
        public long FreeSpace { get => _freeSpace; set => SetField(ref _freeSpace, value); }
        public long UsedSpace { get => _usedSpace; set => SetField(ref _usedSpace, value); }
        public long TotalSpace { get => _totalSpace; set => SetField(ref _totalSpace, value); }
        public bool IsSystem { get => _isSystem; set => SetField(ref _isSystem, value); }
        public bool IsData { get => _isData; set => SetField(ref _isData, value); }
    }
}
