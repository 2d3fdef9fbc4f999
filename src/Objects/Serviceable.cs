/*
 * Two plain result holders; a nullable DateTime can hold no value instead of DateTime.MinValue.
 */
using System;

namespace Torritix.Services.PHome.Objects.Serviceable
{
    public class PhoneHomeAlertsResult
    {
        public long AlertId { get; set; }
        public DateTime? DateTime { get; set; }
    }

    public class SwitchDeviceSerialNumber
    {
        public string SwitchSerialNumber { get; set; }
    }
}
