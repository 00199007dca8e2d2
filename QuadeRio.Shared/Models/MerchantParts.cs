namespace QuadeRio.Shared.Models
{
    public class MerchantLogo
    {
        /// <summary>The logo image, shown as a PNG.</summary>
        public byte[] Logo { get; set; }
    }

    /// <summary>Which payment kinds the merchant's gateway takes.</summary>
    public class MerchantTerminalInfo
    {
        public bool CCActive { get; set; }
        public bool ACHActive { get; set; }
    }
}
