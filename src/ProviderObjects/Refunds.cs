/*
 * Holds the request and response bodies for refunding points. RefundsRequest reuses the partner
 * and transaction id wrappers from the redemption types and adds PointsBankTransactionId and
 * RefundCode wrappers, so it serializes as nested objects alongside numberOfPoints and
 * description.
 */
using Newtonsoft.Json;

namespace ObnoNia.ProviderObjects
{
    public class RefundCode
    {
          [JsonProperty("code")]
        public string code { get; set; }
    }

    public class RefundsRequest
    {
          [JsonProperty("pointsBankTransactionId")]
        public PointsBankTransactionId pointsBankTransactionId { get; set; }
          [JsonProperty("partnerId")]
        public PartnerId partnerId { get; set; }
          [JsonProperty("partnerTransactionId")]
        public PartnerTransactionId partnerTransactionId { get; set; }
          [JsonProperty("refundCode")]
        public RefundCode refundCode { get; set; }
          [JsonProperty("numberOfPoints")]
        public long numberOfPoints { get; set; }
          [JsonProperty("description")]
        public string description { get; set; }
    }

    public class RefundsResponse
    {
        /// <summary>
        /// This follows the same error pattern as the other responses: the flag and details bind by
        /// property name, and the id binds by attribute.
        /// </summary>
        public bool error { get; set; }
        public ErrorResponse errorResponse { get; set; }
          [JsonProperty("id")]
        public string id { get; set; }
    }
}
