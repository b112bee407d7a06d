/*
 * Holds the shapes Newtonsoft.Json maps points-balance and member-profile payloads onto. Both
 * response types carry an error flag and an ErrorResponse beside their data, so a caller can check
 * error before reading the balance or profile fields. The profile nests lists of EmailAddress and
 * Phone plus one Address, each bound by the JSON names in its JsonProperty attributes.
 */
using System;
using System.Collections.Generic;
using System.Web;
using Newtonsoft.Json;

namespace ObnoNia.ProviderObjects
{
    /// <summary>
    /// Error details are plain strings, and Newtonsoft binds them by property name because no
    /// attributes are set.
    /// </summary>
    public class ErrorResponse
    {
        public string lq_error_code { get; set; }
        public string lq_error_code_description { get; set; }
        public string lq_error_type { get; set; }
    }

    public class PointsBalanceResponse
    {
        /// <summary>
        /// This flag is bound by property name with no attribute, so a payload without it leaves
        /// false, the same value success gives.
        /// </summary>
        public bool error { get; set; }
        public ErrorResponse errorResponse { get; set; }
        /// <summary>
        /// The balance is a long, so an absent value deserializes as 0 and looks the same as a real
        /// zero balance.
        /// </summary>
        [JsonProperty("pointsBalance")]
        public long pointsBalance { get; set; }

    }

    public class PartnersReturnsProfile
    {
        public bool error { get; set; }
        public ErrorResponse errorResponse { get; set; }
        [JsonProperty("returnsNumber")]
        public string returnsNumber { get; set; }
        [JsonProperty("pointsBalance")]
        public long pointsBalance { get; set; }
        [JsonProperty("firstName")]
        public string firstName { get; set; }
        [JsonProperty("lastName")]
        public string lastName { get; set; }
        [JsonProperty("middleInitial")]
        public string middleInitial { get; set; }
        /// <summary>
        /// This list stays null, not empty, when the payload omits the array, and likewise for
        /// phoneNumbers.
        /// </summary>
        [JsonProperty("emailAddresses")]
        public List<EmailAddress> emailAddresses { get; set; }
        [JsonProperty("phoneNumbers")]
        public List<Phone> phoneNumbers { get; set; }
        [JsonProperty("address")]
        public Address address { get; set; }
        [JsonProperty("tier")]
        public string tier { get; set; }
        [JsonProperty("memberStatus")]
        public string memberStatus { get; set; }
        /// <summary>
        /// The date is not nullable, so a missing date becomes DateTime.MinValue.
        /// </summary>
        [JsonProperty("enrollmentDate")]
        public DateTime enrollmentDate { get; set; }
    }

    public class EmailAddress
    {
        [JsonProperty("emailid")]
        public string emailid { get; set; }
        [JsonProperty("emailIdType")]
        public string emailIdType { get; set; }
        /// <summary>
        /// A missing flag reads as false, so a list can end up with no entry marked primary.
        /// </summary>
        [JsonProperty("primary")]
        public bool primary { get; set; }
    }

    public class Phone
    {
        [JsonProperty("number")]
        public string number { get; set; }
        [JsonProperty("phoneType")]
        public string phoneType { get; set; }
    }

    public class Address
    {
        [JsonProperty("street")]
        public string street { get; set; }
        [JsonProperty("street2")]
        public string street2 { get; set; }
        [JsonProperty("city")]
        public string city { get; set; }
        [JsonProperty("county")]
        public string county { get; set; }
        [JsonProperty("stateProvince")]
        public string stateProvince { get; set; }
        [JsonProperty("postalCode")]
        public string postalCode { get; set; }
        [JsonProperty("countryCode")]
        public string countryCode { get; set; }
    }
}
