// Stand-in for the points-bank platform's entities (Obvifen.MMS.Entities.*): the plain types and
// members that the plug-in reads and fills.
using System;
using System.Collections.ObjectModel;
using Obvifen.MMS.Entities.Core;
using Obvifen.MMS.Entities.Participant;
using Obvifen.MMS.Entities.Performance.Interfaces;

namespace Obvifen.MMS.Entities
{
    public class ServiceStatus
    {
        public int StatusCode { get; set; }
        public Collection<string> DetailedMessage { get; set; }
        public string StatusMessage { get; set; }
        public string DisplayMessage { get; set; }
    }
}

namespace Obvifen.MMS.Entities.Core
{
    public enum PhoneType
    {
        WORK,
        HOME,
        CELL,
        FAX
    }

    public class ContactName
    {
        public string firstName { get; set; }
        public string lastName { get; set; }
        public string middleInitial { get; set; }
    }

    public class ContactNumber
    {
        public string phoneNumber { get; set; }
        public PhoneType phoneType { get; set; }
    }

    public class Address
    {
        public string addressLine1 { get; set; }
        public string addressLine2 { get; set; }
        public string city { get; set; }
        public string countryCode { get; set; }
        public string postalCode { get; set; }
        public string stateProvince { get; set; }
    }

    public class TransactionInformation
    {
        public string transactionReferenceCode { get; set; }
        public string originalTransactionReferenceCode { get; set; }
        public string invoiceId { get; set; }
        public decimal? pointAmount { get; set; }
        public string pointDescription { get; set; }
    }
}

namespace Obvifen.MMS.Entities.Participant
{
    public class AccountParm
    {
        public string parmName { get; set; }
        public string parmValue { get; set; }
    }

    public class ParticipantIdentity
    {
        public string accountIdentifier { get; set; }
        public Collection<AccountParm> accountParms { get; set; }
    }

    public class ParticipantPointBalance
    {
        public string pointBalance { get; set; }
    }

    public class ParticipantDemographics
    {
        public ContactName contactName { get; set; }
        public string emailAddress { get; set; }
        public Collection<ContactNumber> contactNumbers { get; set; }
        public Collection<Address> addresses { get; set; }
    }

    public class IndividualInformation
    {
        public ParticipantDemographics contactInformation { get; set; }
    }
}

namespace Obvifen.MMS.Entities.Performance
{
    public enum Mode
    {
        Initiated,
        Completed,
        Error
    }

    public enum Severity
    {
        Error,
        Verbose
    }

    public class MMSEvent : IEvent
    {
        public string ClientName { get; set; }
        public MMSEvent ParentEvent { get; set; }
        public Guid EventID { get; set; }
        public Guid TransactionID { get; set; }
        public int ServiceID { get; set; }
        public DateTime StartDateTime { get; set; }
        public DateTime EndDateTime { get; set; }
        public Mode Mode { get; set; }
    }
}

namespace Obvifen.MMS.Entities.Performance.Interfaces
{
    public interface IEvent
    {
        string ClientName { get; set; }
        Performance.MMSEvent ParentEvent { get; set; }
        Guid EventID { get; set; }
        Guid TransactionID { get; set; }
        int ServiceID { get; set; }
        DateTime StartDateTime { get; set; }
        DateTime EndDateTime { get; set; }
        Performance.Mode Mode { get; set; }
    }
}

namespace Obvifen.MMS.Entities.PointsBank
{
    public class Participant
    {
        public ParticipantIdentity participantIdentity { get; set; }
        public ParticipantPointBalance pointBalance { get; set; }
        public IndividualInformation contactInformation { get; set; }
    }

    public class CancelDetails
    {
        public TransactionInformation cancelInformation { get; set; }
    }

    public class RedemptionDetails
    {
        public TransactionInformation redemptionInformation { get; set; }
    }

    public class ReturnDetails
    {
        public TransactionInformation returnInformation { get; set; }
    }

    public class CancelPointsSearchOptions
    {
        public ParticipantIdentity participantIdentity { get; set; }
        public CancelDetails cancelDetails { get; set; }
    }

    public class RedeemPointsSearchOptions
    {
        public ParticipantIdentity participantIdentity { get; set; }
        public RedemptionDetails redemptionDetails { get; set; }
    }

    public class ReturnPointsSearchOptions
    {
        public ParticipantIdentity participantIdentity { get; set; }
        public ReturnDetails returnDetails { get; set; }
    }

    public class ReversePointsSearchOptions { }
    public class TransactionSearchOptions { }
    public class ServiceStatusCheckSearchOptions { }
    public class HoldPointsSearchOptions { }
    public class IssuePointsSearchOptions { }
    public class TransactionExtendedSearchOptions { }

    public class AccountInfoSearchResult
    {
        public ServiceStatus status { get; set; }
        public Participant participant { get; set; }
    }

    public class DemographicsSearchResult
    {
        public ServiceStatus status { get; set; }
        public Participant participant { get; set; }
    }

    public class PointBalanceSearchResult
    {
        public ServiceStatus status { get; set; }
        public Participant participant { get; set; }
    }

    public class CancelPointsSearchResult
    {
        public ServiceStatus status { get; set; }
        public TransactionInformation transactionInformation { get; set; }
    }

    public class RedeemPointsSearchResult
    {
        public ServiceStatus status { get; set; }
        public TransactionInformation transactionInformation { get; set; }
    }

    public class ReturnPointsSearchResult
    {
        public ServiceStatus status { get; set; }
        public TransactionInformation transactionInformation { get; set; }
    }

    public class ReversePointsSearchResult { public ServiceStatus status { get; set; } }
    public class TransactionSearchResult { public ServiceStatus status { get; set; } }
    public class ServiceStausSearchResult { public ServiceStatus status { get; set; } }
    public class HoldPointsSearchResult { public ServiceStatus status { get; set; } }
    public class IssuePointsSearchResult { public ServiceStatus status { get; set; } }
    public class AccountBalancesSearchResult { public ServiceStatus status { get; set; } }
    public class TransactionExtendedSearchResult { public ServiceStatus status { get; set; } }
}
