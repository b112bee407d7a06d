/*
 * Holds the request and response bodies for redeeming points. Each id or code sits in its own
 * small wrapper class, so a request serializes as nested objects: a partner id "P1" becomes
 * {"partnerId":{"id":"P1"}}, next to a plain number such as "numberOfPoints":500.
 */
using Newtonsoft.Json;

namespace ObnoNia.ProviderObjects
{
    public class PointsBankTransactionId
    {
         [JsonProperty("id")]
        public string id { get; set; }
    }

    public class PartnerId
    {
        [JsonProperty("id")]
        public string id { get; set; }
    }

    public class PartnerTransactionId
    {
        [JsonProperty("id")]
        public string id { get; set; }
    }

    public class RedeemCode
    {
        [JsonProperty("code")]
        public string code { get; set; }
    }

    public class RedemptionsRequest
    {
        [JsonProperty("partnerId")]
        public PartnerId partnerId { get; set; }
        [JsonProperty("partnerTransactionId")]
        public PartnerTransactionId partnerTransactionId { get; set; }
        [JsonProperty("redeemCode")]
        public RedeemCode redeemCode { get; set; }
        /// <summary>
        /// The point count is a whole number held as a long, and nothing here restricts its sign.
        /// </summary>
        [JsonProperty("numberOfPoints")]
        public long numberOfPoints { get; set; }
        [JsonProperty("description")]
        public string description { get; set; }
    }

    public class RedemptionsResponse
    {
        /// <summary>
        /// Like the shared ErrorResponse beside it, this flag is matched by property name, while id
        /// is bound by attribute.
        /// </summary>
        public bool error { get; set; }
        public ErrorResponse errorResponse { get; set; }
        [JsonProperty("id")]
        public string id { get; set; }
    }
}
