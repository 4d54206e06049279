/*
 * Holds one graphics controller's name, memory size, cut PNP id and combined driver text as built
 * by KitWmi.GetVideoSpecs, with each change routed through SetField. Ram is 0 when the controller
 * reported no size and -1 when the reported value could not be converted.
 */
using System;
using System.Management;
using RallaLin.Shared.Objects;

namespace RallaLin.OperatingSystem.Objects
{
    public class VideoSpecs : NotifyingObject
    {
        private string _videoGuid;
        private string _cardName;
        private long _ram;
        private string _driver;
        private string _pnp;
        private string _machGuid;
        public string AssessmentGuid;
        public string MachGuid { get => _machGuid; set => SetField(ref _machGuid, value, nameof(MachGuid)); }
        public string VideoGuid { get => _videoGuid; set => SetField(ref _videoGuid, value, nameof(VideoGuid)); }
        public string CardName { get => _cardName; set => SetField(ref _cardName, value, nameof(CardName)); }
        public long Ram { get => _ram; set => SetField(ref _ram, value, nameof(Ram)); }
        /// <summary>
        /// Combined by KitWmi as version by provider (date).
        /// </summary>
        public string Driver { get => _driver; set => SetField(ref _driver, value, nameof(Driver)); }
        public string Pnp { get => _pnp; set => SetField(ref _pnp, value, nameof(Pnp)); }
        public VideoSpecs(string machGuid, string vidGuid)
        {
            VideoGuid = vidGuid;
            MachGuid = machGuid;
        }
    }
}
