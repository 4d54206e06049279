/*
 * Holds one physical disk's device id, model, media type and serial as filled by
 * KitWmi.GetDriveSpecs, with every change passed to SetField under its explicit property name. The
 * constructor routes both ids through their setters, while AssessmentGuid is a plain field outside
 * that change reporting.
 */
using System;
using System.Management;
using RallaLin.Shared.Objects;

namespace RallaLin.OperatingSystem.Objects
{
    public class DriveSpecs : NotifyingObject
    {
        private string _driveGuid;
        private string _deviceId;
        private string _model;
        private string _mediaType;
        private string _serial;
        private string _machGuid;
        public string AssessmentGuid;
        public string MachGuid { get => _machGuid; set => SetField(ref _machGuid, value, nameof(MachGuid)); }
        public string DriveGuid { get => _driveGuid; set => SetField(ref _driveGuid, value, nameof(DriveGuid)); }
        public string DeviceId { get => _deviceId; set => SetField(ref _deviceId, value, nameof(DeviceId)); }
        public string Model { get => _model; set => SetField(ref _model, value, nameof(Model)); }
        public string MediaType { get => _mediaType; set => SetField(ref _mediaType, value, nameof(MediaType)); }
        public string Serial { get => _serial; set => SetField(ref _serial, value, nameof(Serial)); }
        /// <summary>
        /// KitWmi passes null for both ids.
        /// </summary>
        public DriveSpecs(string machGuid, string drvGuid)
        {
            DriveGuid = drvGuid;
            MachGuid = machGuid;
        }
    }
}
