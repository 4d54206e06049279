/*
 * Holds one memory module's details as filled by KitWmi.GetMemorySpecs, with each property routed
 * through SetField under its explicit name. Model carries the module's part number, and Capacity
 * and Speed are longs for which KitWmi passes -1 to TryToLong. The constructor sets MemoryGuid and
 * MachGuid through their setters, while AssessmentGuid is a plain field outside change reporting.
 */
using System;
using System.Management;
using RallaLin.Shared.Objects;

namespace RallaLin.OperatingSystem.Objects
{
    public class MemorySpecs : NotifyingObject
    {
        private string _memoryGuid;
        private string _manufacturer;
        private string _model;
        private string _sku;
        private long _capacity;
        private long _speed;
        private string _formFactor;
        private string _slot;
        private string _serial;
        private string _machGuid;
        public string AssessmentGuid;
        public string MachGuid { get => _machGuid; set => SetField(ref _machGuid, value, nameof(MachGuid)); }
        public string Serial { get => _serial; set => SetField(ref _serial, value, nameof(Serial)); }
        public string MemoryGuid { get => _memoryGuid; set => SetField(ref _memoryGuid, value, nameof(MemoryGuid)); }
        public string Manufacturer { get => _manufacturer; set => SetField(ref _manufacturer, value, nameof(Manufacturer)); }
        public string Model { get => _model; set => SetField(ref _model, value, nameof(Model)); }
        public string Sku { get => _sku; set => SetField(ref _sku, value, nameof(Sku)); }
        public long Capacity { get => _capacity; set => SetField(ref _capacity, value, nameof(Capacity)); }
        /// <summary>
        /// Holds the text returned by KitConversion.ConvertFormFactor, not the raw FormFactor
        /// value.
        /// </summary>
        public string FormFactor { get => _formFactor; set => SetField(ref _formFactor, value, nameof(FormFactor)); }
        public long Speed { get => _speed; set => SetField(ref _speed, value, nameof(Speed)); }
        public string Slot { get => _slot; set => SetField(ref _slot, value, nameof(Slot)); }
        public MemorySpecs(string machGuid, string memGuid)
        {
            MemoryGuid = memGuid;
            MachGuid = machGuid;
        }
    }
}
