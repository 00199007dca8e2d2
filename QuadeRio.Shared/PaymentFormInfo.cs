/*
 * Models the public payment form. PaymentFormInfo gathers the merchant being paid, how it was
 * searched for, the amounts, the billing details and both card and bank-account details, with
 * PayMethod telling which of the two applies. Each part carries its own data-annotation rules and
 * messages. Checking PaymentFormInfo's own annotations does not reach into its parts, so each part
 * is validated on its own. The format rules check shape only, meaning digits and lengths, with no
 * checksum and no date test.
 */
using System.ComponentModel.DataAnnotations;

namespace QuadeRio.Shared
{
    /// <summary>
    /// Everything a payment form collects, posted to the server to pay.
    /// </summary>
    public class PaymentFormInfo
    {
        public MerchantPubInfo merchantInfo { get; set; }
        public bool MerchantKnown { get; set; }
        public MerchantSearchInfo merchantSearchInfo { get; set; }
        public OrderInfo orderInfo { get; set; }
        public BillingInfo billingInfo { get; set; }
        public CardInfo cardInfo { get; set; }
        public ACHInfo achInfo { get; set; }
        /// <summary>"Credit" or "ACH"; null until chosen.</summary>
        public string PayMethod { get; set; }
        public bool termsAgreed { get; set; }
    }

    public class MerchantSearchInfo
    {
        public string strSearch { get; set; }
        public string strPhone { get; set; }
        public string strPhoneCountryCode { get; set; }
    }

    public class OrderInfo
    {
        /// <summary>
        /// 0.01 is the least that passes; 0, 0.005 and any negative amount fail.
        /// </summary>
        [Range(0.01, double.MaxValue, ErrorMessage = "Enter the amount to pay")]
        public double PayAmount { get; set; }
        /// <summary>
        /// Stored as set; nothing here computes these from PayAmount, while SharedFunctions.GetFee
        /// gives a fee from an amount and a rate.
        /// </summary>
        public double ConvenienceFee { get; set; }
        public double TotalPayment { get; set; }
        public string paymentNotes { get; set; }
        public string customRefNumber { get; set; }
    }

    public class BillingInfo
    {
        [Required(ErrorMessage = "First name is required")]
        public string billToFirstName { get; set; }
        [Required(ErrorMessage = "Last name is required")]
        public string billToLastName { get; set; }
        [Required(ErrorMessage = "Address is required")]
        public string billToAddress1 { get; set; }
        public string billToAddress2 { get; set; }
        [Required(ErrorMessage = "City is required")]
        public string billToCity { get; set; }
        [Required(ErrorMessage = "State is required")]
        public string billToState { get; set; }
        [Required(ErrorMessage = "Postal code is required")]
        public string billToPostalCode { get; set; }
        public string billToCountry { get; set; }
        public string billToPhoneCountryCode { get; set; }
        [Required(ErrorMessage = "Phone is required")]
        public string billToPhone { get; set; }
        [Required(ErrorMessage = "E-mail is required")]
        [EmailAddress]
        public string billToEmail { get; set; }
        public string AVSType { get; set; }
    }

    public class CardInfo
    {
        [Required(ErrorMessage = "Name on card is required")]
        public string cardHolderName { get; set; }
        /// <summary>
        /// Digits only, 12 to 19 of them: "4111 1111 1111 1111" fails for its spaces.
        /// </summary>
        [Required(ErrorMessage = "Card number is required")]
        [RegularExpression(@"^\d{12,19}$", ErrorMessage = "Enter the card number's digits")]
        public string cardNumber { get; set; }
        /// <summary>
        /// Two digits from 01 to 12: "1" and "13" fail.
        /// </summary>
        [Required(ErrorMessage = "Expiration month is required")]
        [RegularExpression(@"^(0[1-9]|1[0-2])$", ErrorMessage = "Month as MM")]
        public string cardExpirationMonth { get; set; }
        /// <summary>
        /// Any four digits pass, whether or not the date has passed.
        /// </summary>
        [Required(ErrorMessage = "Expiration year is required")]
        [RegularExpression(@"^\d{4}$", ErrorMessage = "Year as YYYY")]
        public string cardExpirationYear { get; set; }
        [Required(ErrorMessage = "CVV is required")]
        [RegularExpression(@"^\d{3,4}$", ErrorMessage = "3 or 4 digits")]
        public string cardCVV { get; set; }
        public string cardType { get; set; }
    }

    public class ACHInfo
    {
        [Required(ErrorMessage = "Account holder name is required")]
        public string accountHolderName { get; set; }
        /// <summary>
        /// Exactly nine digits, with no check-digit test.
        /// </summary>
        [Required(ErrorMessage = "Routing number is required")]
        [RegularExpression(@"^\d{9}$", ErrorMessage = "9 digits")]
        public string routingNumber { get; set; }
        [Required(ErrorMessage = "Account number is required")]
        [RegularExpression(@"^\d{4,17}$", ErrorMessage = "4 to 17 digits")]
        public string accountNumber { get; set; }
        /// <summary>"Checking" or "Savings".</summary>
        [Required]
        public string accountType { get; set; }
    }

    public class AuthUserSettings
    {
        public bool skipValidation { get; set; }
        public string AVSType { get; set; }
    }
}
