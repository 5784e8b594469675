using System.Collections.Generic;

namespace PTGUI.Services
{
    /// <summary>
    /// The reply when the software exists for several platforms and no hardware id was given:
    /// {"SoftwareNumber": "...", "Variations": [{"HwId": 1, "HwIdDesc": "..."}, ...]}.
    /// </summary>
    public class SelectorResponce : LixCloudResponce
    {
        public string SoftwareNumber { get; set; }

        public List<SoftwareVariation> Variations { get; set; } = new List<SoftwareVariation>();
    }

    /// <summary>
    /// One platform the software supports.
    /// </summary>
    public class SoftwareVariation
    {
        public int HwId { get; set; }

        public string HwIdDesc { get; set; }
    }
}
