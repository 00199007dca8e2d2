/*
 * Models a merchant in two shapes. Merchant, for the admin pages, holds gateway credentials,
 * agent, rate ids and rate objects, private notes, fees and user assignments. MerchantPubInfo
 * keeps the name, contact and address, status, logo, e-mail contacts, fraud settings, rates and
 * the terminal's payment kinds, with no credentials, agent or fees. The two repeat several fields
 * and annotations, such as the phone pattern, so a rule changed in one must be changed in the
 * other. The smaller classes hold gateway credentials, fraud-prevention settings, e-mail contacts
 * and merchant-user links.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using QuadeRio.Shared.Models;

namespace QuadeRio.Shared
{
    /// <summary>
    /// A merchant as the admin pages see it, gateway details included.
    /// </summary>
    public class Merchant
    {
        public Guid MerchantUID { get; set; }
        [Required]
        public string CompanyName { get; set; }
        public string ShortName { get; set; }
        /// <summary>
        /// The pattern wants "+", the country digits, a space, three digits in brackets, a space,
        /// then three digits, a hyphen and four: "+44 (000) 000-0000" passes, while the same digits
        /// with no spacing fail.
        /// </summary>
        [Required]
        [RegularExpression(@"^\+\d+ \(\d{3}\) \d{3}-\d{4}$", ErrorMessage = "Enter the full phone number")]
        public string PhoneNumber { get; set; }
        public string AddressLine1 { get; set; }
        public string AddressLine2 { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string PostalCode { get; set; }
        public string PrivateNotes { get; set; }
        public string MerchantStatus { get; set; }
        public DateTime MerchantCreateDate { get; set; }
        [Range(typeof(Guid), "00000000-0000-0000-0000-000000000001", "ffffffff-ffff-ffff-ffff-ffffffffffff", ErrorMessage = "Choose an agent")]
        public Guid AgentUID { get; set; }
        [Required(ErrorMessage = "Choose a gateway")]
        public string Gateway { get; set; }
        /// <summary>
        /// Checking a Merchant's annotations does not reach the [Required] credentials inside this
        /// object or NuveiInfo; they must be validated on their own.
        /// </summary>
        public MerchantBaseCommInfo BaseCommInfo { get; set; }
        public MerchantNuveiInfo NuveiInfo { get; set; }
        [Range(typeof(Guid), "00000000-0000-0000-0000-000000000001", "ffffffff-ffff-ffff-ffff-ffffffffffff", ErrorMessage = "Choose a credit rate")]
        public Guid CreditRateUID { get; set; }
        [Range(typeof(Guid), "00000000-0000-0000-0000-000000000001", "ffffffff-ffff-ffff-ffff-ffffffffffff", ErrorMessage = "Choose an ACH rate")]
        public Guid ACHRateUID { get; set; }
        /// <summary>
        /// Holds a whole Rate beside CreditRateUID; nothing in these classes keeps the two in step,
        /// so after a new choice they can name different rates.
        /// </summary>
        public Rate CreditRate { get; set; }
        public Rate ACHRate { get; set; }
        public MerchantLogo Logo { get; set; }
        public MerchantFPInfo MerchantFPInfo { get; set; }
        public List<MerchantEmailContact> EmailContacts { get; set; }
        public List<Fee> Fees { get; set; }
        /// <summary>
        /// One link per assigned user id.
        /// </summary>
        public List<MerchantUsers> AssignedUsers { get; set; }
    }

    /// <summary>
    /// A merchant as the public pages and the merchant's own users see it.
    /// </summary>
    public class MerchantPubInfo
    {
        public Guid MerchantUID { get; set; }
        [Required]
        public string CompanyName { get; set; }
        public string ShortName { get; set; }
        [Required]
        [RegularExpression(@"^\+\d+ \(\d{3}\) \d{3}-\d{4}$", ErrorMessage = "Enter the full phone number")]
        public string PhoneNumber { get; set; }
        public string AddressLine1 { get; set; }
        public string AddressLine2 { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string PostalCode { get; set; }
        public string MerchantStatus { get; set; }
        public MerchantLogo Logo { get; set; }
        public List<MerchantEmailContact> EmailContacts { get; set; }
        public MerchantFPInfo MerchantFPInfo { get; set; }
        public Rate CreditRate { get; set; }
        public Rate ACHRate { get; set; }
        public MerchantTerminalInfo TerminalInfo { get; set; }
    }

    /// <summary>
    /// Fraud prevention settings: the smallest payment taken and how the public may find the
    /// merchant.
    /// </summary>
    public class MerchantFPInfo
    {
        /// <summary>
        /// The three lookup flags are separate booleans, one per way of finding the merchant.
        /// </summary>
        public double minChargeAmount { get; set; }
        public bool allowLookupShortName { get; set; }
        public bool allowLookupName { get; set; }
        public bool allowLookupPhone { get; set; }
    }

    public class MerchantEmailContact
    {
        public Guid MerchantUID { get; set; }
        /// <summary>
        /// [Required] is needed because [EmailAddress] passes null; [EmailAddress] itself only
        /// wants one "@" that is neither first nor last, so "x@y" passes.
        /// </summary>
        [Required]
        [EmailAddress]
        public string emailAddress { get; set; }
        public bool receiptNotifications { get; set; }
        public bool primaryContact { get; set; }
        /// <summary>Set by the e-mail grid's own validation; never sent.</summary>
        [JsonIgnore]
        public bool valid { get; set; } = true;
    }

    /// <summary>Base Commerce gateway credentials and the payment kinds it takes.</summary>
    public class MerchantBaseCommInfo
    {
        [Required]
        public string Username { get; set; }
        [Required]
        public string Password { get; set; }
        [Required]
        public string MerchantKey { get; set; }
        public bool CCActive { get; set; }
        public bool ACHActive { get; set; }
    }

    /// <summary>Nuvei gateway credentials and the payment kinds it takes.</summary>
    public class MerchantNuveiInfo
    {
        [Required]
        public string TerminalID { get; set; }
        [Required]
        public string SharedSecret { get; set; }
        public bool CCActive { get; set; }
        public bool ACHActive { get; set; }
    }

    /// <summary>
    /// Links one user id to one merchant.
    /// </summary>
    public class MerchantUsers
    {
        public Guid MerchantUID { get; set; }
        public string UserId { get; set; }
    }
}
