/*
 * Holds the fixed option lists shared by client and server, each built once as a static list for
 * the whole process. The properties have no setter, but each list can still be changed, and a
 * change is then seen everywhere. Contains on these lists compares exact strings, so "active" does
 * not match "Active".
 */
using System.Collections.Generic;

namespace QuadeRio.Shared
{
    /// <summary>
    /// The fixed choices offered by the dropdowns of the client. The server checks stored values
    /// against the same lists.
    /// </summary>
    public static class FieldEnums
    {
        public static List<string> AVSTypes { get; } = new List<string> { "Full", "Zip Only", "None" };

        public static List<string> FeeFrequencies { get; } = new List<string> { "One Time", "Monthly", "Annually" };

        public static List<string> RateTypes { get; } = new List<string> { "Credit", "ACH" };

        public static List<string> RateStatus { get; } = new List<string> { "Active", "Inactive" };

        public static List<string> MerchantStatus { get; } = new List<string> { "Active", "Inactive" };

        public static List<string> Gateways { get; } = new List<string> { "Base Commerce", "Nuvei" };

        public static List<string> PhoneCountryCodes { get; } = new List<string> { "+1", "+44", "+52" };

        public static List<string> PayMethods { get; } = new List<string> { "Credit", "ACH" };

        public static List<string> IpRateLimitEndPoints { get; } = new List<string>
        {
            "*:/_api/pub/Payments/Pay",
            "*:/_api/pub/Merchant/SearchByName",
            "*:/_api/pub/Merchant/SearchByPhone",
            "*"
        };

        /// <summary>
        /// The units that end a rate rule's Period, after its number: "30m" is thirty minutes and
        /// "1d" one day.
        /// </summary>
        public static List<string> IpRateLimitTimeFrames { get; } = new List<string> { "s", "m", "h", "d" };
    }
}
