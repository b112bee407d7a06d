/*
 * Serves points-bank requests by calling a remote points provider over HTTP and turning its
 * replies into the host's result objects. Each public method that takes an
 * ImplementationDataObject unwraps the payload, calls the typed overload of the same name, and
 * turns any exception that escapes into a PROCESS_FAILURE status. The typed overloads for account
 * info, demographics, point balance, redeem, cancel and return share one pipeline: store the
 * caller's event, build an empty result, validate, build a provider request where one is needed,
 * then call the matching Invoke method. That Invoke method makes one blocking HttpClient call and
 * records a child provider event before and after it. The other typed operations return
 * NOT_IMPLEMENTED without any provider call.
 */
using ObnoNia.ProviderObjects;
using MarsFramework;
using MarsFramework.Entities;
using Obvifen.MMS.Entities;
using Obvifen.MMS.Entities.Core;
using Obvifen.MMS.Entities.Participant;
using Obvifen.MMS.Entities.Performance;
using Obvifen.MMS.Entities.Performance.Interfaces;
using MarsFramework.Interfaces;
using Obvifen.MMS.Entities.PointsBank;
using MarsFramework.Cryptography;
using MarsFramework.Helpers;
using Address = Obvifen.MMS.Entities.Core.Address;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Web.Script.Serialization;

namespace ObnoNia
{
    /// <summary>
    /// The instance keeps the state of the call in progress in its fields, and each public call
    /// overwrites that state at its start. Deriving from MarshalByRefObject lets code in another
    /// AppDomain reach the instance through a proxy. The log entries below name
    /// AppDomain.CurrentDomain.FriendlyName, so each record shows which domain handled the call.
    /// </summary>
    public class ObnoNiaPointBankService : MarshalByRefObject, IPointsBankImpl
    {
        /// <summary>
        /// Holds the caller's event for the current call. Every typed overload assigns it as its
        /// first step. Validation log entries, the parent link and ClientName of each provider
        /// event, and the wrapper catch blocks all read it later.
        /// </summary>
        private IEvent marsEvent;
        /// <summary>
        /// Holds the child event for the provider HTTP call in progress. InitializeProviderEvent
        /// creates and records it. UpdateProviderEvent then stamps whatever this field holds, so
        /// InitializeProviderEvent has to run earlier in the same call.
        /// </summary>
        private IEvent providerEvent;
        /// <summary>
        /// Set by the first Dispose call and only read by Dispose(bool). A second Dispose call
        /// therefore leaves it as it is.
        /// </summary>
        private bool disposed;
        /// <summary>
        /// One serializer serves every call on this instance. It writes request objects to JSON for
        /// POST bodies and reads JSON response bodies into the provider response types, using their
        /// property names as the JSON keys.
        /// </summary>
        private JavaScriptSerializer serializer = new JavaScriptSerializer();

        public ObnoNiaPointBankService()
        {
            // ORs TLS 1.1 and 1.2 into the process-wide ServicePointManager setting, so protocols
            // already enabled stay enabled. The setting reaches every connection in the process
            // that relies on ServicePointManager, not just this class. Because OR is idempotent,
            // building more instances changes nothing further.
            System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls11 |
                                                              System.Net.SecurityProtocolType.Tls12;
        }

        #region Implementation

        /// <summary>
        /// MethodData is cast with 'as', so a payload of another type arrives as null rather than
        /// throwing. ValidateAccountInfoRequest then reports PARTICIPANT_ERROR for it. Only
        /// exceptions that escape the typed overload reach the catch below.
        /// </summary>
        public AccountInfoSearchResult AccountInfo(ImplementationDataObject data)
        {
            AccountInfoSearchResult result = null;
            try
            {
                result = AccountInfo(data.MethodData as ParticipantIdentity, data.appData, data.iEvent);
            }
            catch (Exception ex)
            {
                // Inside the catch, result is always null, because its only assignment was the
                // call that threw. So this branch always builds a fresh result to carry the
                // failure status.
                if (result == null)
                {
                    result = new AccountInfoSearchResult();
                }
                // PopulateStatus looks for each key in the PROCESS_FAILURE detail text and
                // replaces it with the value. ErrorCode carries the numeric first segment of that
                // same error string, as parsed by GetStatusCodeFromErrorMessage.
                var parameters = new Dictionary<string, string>();
                parameters.Add("ExternalServiceCallName", "ObnoNia");
                parameters.Add("ErrorCode",
                    GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                parameters.Add("ErrorDescription", "ProcessingError");
                // The third argument, true, makes PopulateStatus fill DetailedMessage with the
                // substituted text. StatusMessage comes from the third '|' segment of the error
                // string.
                result.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, parameters, true);
                // The typed overload assigns marsEvent before anything else can fail, so this
                // entry is logged against the current call's event together with the exception.
                EventServiceHelper.MakeLogEntry("ProcessingError", this.marsEvent, ex,
                    AppDomain.CurrentDomain.FriendlyName, Severity.Error);
                return result;
            }
            return result;
        }

        /// <summary>
        /// A payload that is not CancelPointsSearchOptions becomes null, and
        /// ValidateCancelPointsRequest turns that into PARTICIPANT_ERROR. The catch below handles
        /// only exceptions raised during building, the HTTP call's bookkeeping or the mapping.
        /// </summary>
        public CancelPointsSearchResult CancelPoints(ImplementationDataObject data)
        {
            CancelPointsSearchResult result = null;
            try
            {
                result = CancelPoints(data.MethodData as CancelPointsSearchOptions, data.appData, data.iEvent);
            }
            catch (Exception ex)
            {
                if (result == null)
                {
                    result = new CancelPointsSearchResult();
                }
                var parameters = new Dictionary<string, string>();
                parameters.Add("ExternalServiceCallName", "ObnoNia");
                parameters.Add("ErrorCode",
                    GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                parameters.Add("ErrorDescription", "ProcessingError");
                result.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, parameters, true);
                EventServiceHelper.MakeLogEntry("ProcessingError", this.marsEvent, ex,
                    AppDomain.CurrentDomain.FriendlyName, Severity.Error);
                return result;
            }
            return result;
        }

        /// <summary>
        /// A payload that is not a ParticipantIdentity becomes null and is rejected by
        /// ValidateDemographicsRequest with PARTICIPANT_ERROR. The catch wraps anything that
        /// escapes in the shared PROCESS_FAILURE status.
        /// </summary>
        public DemographicsSearchResult Demographics(ImplementationDataObject data)
        {
            DemographicsSearchResult result = null;
            try
            {
                result = Demographics(data.MethodData as ParticipantIdentity, data.appData, data.iEvent);
            }
            catch (Exception ex)
            {
                if (result == null)
                {
                    result = new DemographicsSearchResult();
                }
                var parameters = new Dictionary<string, string>();
                parameters.Add("ExternalServiceCallName", "ObnoNia");
                parameters.Add("ErrorCode",
                    GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                parameters.Add("ErrorDescription", "ProcessingError");
                result.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, parameters, true);
                EventServiceHelper.MakeLogEntry("ProcessingError", this.marsEvent, ex,
                    AppDomain.CurrentDomain.FriendlyName, Severity.Error);
                return result;
            }
            return result;
        }

        /// <summary>
        /// Same wrapper shape as AccountInfo. A null or mistyped identity is rejected during
        /// validation, and any escaped exception becomes PROCESS_FAILURE with the ObnoNia call name
        /// substituted into the detail text.
        /// </summary>
        public PointBalanceSearchResult PointBalance(ImplementationDataObject data)
        {
            PointBalanceSearchResult result = null;
            try
            {
                result = PointBalance(data.MethodData as ParticipantIdentity, data.appData, data.iEvent);
            }
            catch (Exception ex)
            {
                if (result == null)
                {
                    result = new PointBalanceSearchResult();
                }
                var parameters = new Dictionary<string, string>();
                parameters.Add("ExternalServiceCallName", "ObnoNia");
                parameters.Add("ErrorCode",
                    GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                parameters.Add("ErrorDescription", "ProcessingError");
                result.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, parameters, true);
                EventServiceHelper.MakeLogEntry("ProcessingError", this.marsEvent, ex,
                    AppDomain.CurrentDomain.FriendlyName, Severity.Error);
                return result;
            }
            return result;
        }

        /// <summary>
        /// A null or mistyped RedeemPointsSearchOptions fails ValidateRedeemPointsRequest, which
        /// checks the options, their participantIdentity and its accountIdentifier in that order.
        /// </summary>
        public RedeemPointsSearchResult RedeemPoints(ImplementationDataObject data)
        {
            RedeemPointsSearchResult result = null;
            try
            {
                result = RedeemPoints(data.MethodData as RedeemPointsSearchOptions, data.appData, data.iEvent);
            }
            catch (Exception ex)
            {
                if (result == null)
                {
                    result = new RedeemPointsSearchResult();
                }
                var parameters = new Dictionary<string, string>();
                parameters.Add("ExternalServiceCallName", "ObnoNia");
                parameters.Add("ErrorCode",
                    GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                parameters.Add("ErrorDescription", "ProcessingError");
                result.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, parameters, true);
                EventServiceHelper.MakeLogEntry("ProcessingError", this.marsEvent, ex,
                    AppDomain.CurrentDomain.FriendlyName, Severity.Error);
                return result;
            }
            return result;
        }

        /// <summary>
        /// Same outcome as the other wrappers. A mistyped payload becomes null and fails
        /// ValidateReturnPointsRequest.
        /// </summary>
        public ReturnPointsSearchResult ReturnPoints(ImplementationDataObject data)
        {
            ReturnPointsSearchResult result = null;
            try
            {
                result = ReturnPoints(data.MethodData as ReturnPointsSearchOptions, data.appData, data.iEvent);
            }
            catch (Exception ex)
            {
                // Unlike the other wrappers, this one builds the result without a null check. The
                // behavior is the same, since result is always null at this point.
                result = new ReturnPointsSearchResult();
                var parameters = new Dictionary<string, string>();
                parameters.Add("ExternalServiceCallName", "ObnoNia");
                parameters.Add("ErrorCode",
                    GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                parameters.Add("ErrorDescription", "ProcessingError");
                result.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, parameters, true);
                EventServiceHelper.MakeLogEntry("ProcessingError", this.marsEvent, ex,
                    AppDomain.CurrentDomain.FriendlyName, Severity.Error);
                return result;
            }
            return result;
        }

        /// <summary>
        /// The typed ReversePoints only builds a NOT_IMPLEMENTED result and logs it. This catch
        /// runs only if that status building or the logging throws.
        /// </summary>
        public ReversePointsSearchResult ReversePoints(ImplementationDataObject data)
        {
            ReversePointsSearchResult result = null;
            try
            {
                result = ReversePoints(data.MethodData as ReversePointsSearchOptions, data.appData, data.iEvent);
            }
            catch (Exception ex)
            {
                if (result == null)
                {
                    result = new ReversePointsSearchResult();
                }
                var parameters = new Dictionary<string, string>();
                parameters.Add("ExternalServiceCallName", "ObnoNia");
                parameters.Add("ErrorCode",
                    GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                parameters.Add("ErrorDescription", "ProcessingError");
                result.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, parameters, true);
                EventServiceHelper.MakeLogEntry("ProcessingError", this.marsEvent, ex,
                    AppDomain.CurrentDomain.FriendlyName, Severity.Error);
                return result;
            }
            return result;
        }

        /// <summary>
        /// The typed overload makes no provider call, so any failure here can only come from
        /// PopulateStatus or the log call.
        /// </summary>
        public TransactionSearchResult TransactionHistory(ImplementationDataObject data)
        {
            TransactionSearchResult result = null;
            try
            {
                result = TransactionHistory(data.MethodData as TransactionSearchOptions, data.appData, data.iEvent);
            }
            catch (Exception ex)
            {
                if (result == null)
                {
                    result = new TransactionSearchResult();
                }
                var parameters = new Dictionary<string, string>();
                parameters.Add("ExternalServiceCallName", "ObnoNia");
                parameters.Add("ErrorCode",
                    GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                parameters.Add("ErrorDescription", "ProcessingError");
                result.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, parameters, true);
                EventServiceHelper.MakeLogEntry("ProcessingError", this.marsEvent, ex,
                    AppDomain.CurrentDomain.FriendlyName, Severity.Error);
                return result;
            }
            return result;
        }

        /// <summary>
        /// The status check performs no provider call. It returns NOT_IMPLEMENTED, so it does not
        /// show whether the remote service is reachable.
        /// </summary>
        public ServiceStausSearchResult ServiceStatusCheck(ImplementationDataObject data)
        {
            ServiceStausSearchResult result = null;
            try
            {
                result = ServiceStatusCheck(data.MethodData as ServiceStatusCheckSearchOptions, data.appData,
                    data.iEvent);
            }
            catch (Exception ex)
            {
                if (result == null)
                {
                    result = new ServiceStausSearchResult();
                }
                var parameters = new Dictionary<string, string>();
                parameters.Add("ExternalServiceCallName", "ObnoNia");
                parameters.Add("ErrorCode",
                    GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                parameters.Add("ErrorDescription", "ProcessingError");
                result.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, parameters, true);
                EventServiceHelper.MakeLogEntry("ProcessingError", this.marsEvent, ex,
                    AppDomain.CurrentDomain.FriendlyName, Severity.Error);
                return result;
            }
            return result;
        }

        /// <summary>
        /// The typed HoldPoints returns NOT_IMPLEMENTED, and this wrapper adds PROCESS_FAILURE
        /// handling in case building that status throws.
        /// </summary>
        public HoldPointsSearchResult HoldPoints(ImplementationDataObject data)
        {
            HoldPointsSearchResult result = null;
            try
            {
                result = HoldPoints(data.MethodData as HoldPointsSearchOptions, data.appData, data.iEvent);
            }
            catch (Exception ex)
            {
                if (result == null)
                {
                    result = new HoldPointsSearchResult();
                }
                var parameters = new Dictionary<string, string>();
                parameters.Add("ExternalServiceCallName", "ObnoNia");
                parameters.Add("ErrorCode",
                    GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                parameters.Add("ErrorDescription", "ProcessingError");
                result.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, parameters, true);
                EventServiceHelper.MakeLogEntry("ProcessingError", this.marsEvent, ex,
                    AppDomain.CurrentDomain.FriendlyName, Severity.Error);
                return result;
            }
            return result;
        }

        /// <summary>
        /// The typed IssuePoints returns NOT_IMPLEMENTED. Points are never credited through this
        /// class.
        /// </summary>
        public IssuePointsSearchResult IssuePoints(ImplementationDataObject data)
        {
            IssuePointsSearchResult result = null;
            try
            {
                result = IssuePoints(data.MethodData as IssuePointsSearchOptions, data.appData, data.iEvent);
            }
            catch (Exception ex)
            {
                if (result == null)
                {
                    result = new IssuePointsSearchResult();
                }
                var parameters = new Dictionary<string, string>();
                parameters.Add("ExternalServiceCallName", "ObnoNia");
                parameters.Add("ErrorCode",
                    GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                parameters.Add("ErrorDescription", "ProcessingError");
                result.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, parameters, true);
                EventServiceHelper.MakeLogEntry("ProcessingError", this.marsEvent, ex,
                    AppDomain.CurrentDomain.FriendlyName, Severity.Error);
                return result;
            }
            return result;
        }

        /// <summary>
        /// The typed AccountBalances returns NOT_IMPLEMENTED. A single balance is available through
        /// PointBalance instead.
        /// </summary>
        public AccountBalancesSearchResult AccountBalances(ImplementationDataObject data)
        {
            AccountBalancesSearchResult result = null;
            try
            {
                result = AccountBalances(data.MethodData as ParticipantIdentity, data.appData, data.iEvent);
            }
            catch (Exception ex)
            {
                if (result == null)
                {
                    result = new AccountBalancesSearchResult();
                }
                var parameters = new Dictionary<string, string>();
                parameters.Add("ExternalServiceCallName", "ObnoNia");
                parameters.Add("ErrorCode",
                    GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                parameters.Add("ErrorDescription", "ProcessingError");
                result.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, parameters, true);
                EventServiceHelper.MakeLogEntry("ProcessingError", this.marsEvent, ex,
                    AppDomain.CurrentDomain.FriendlyName, Severity.Error);
                return result;
            }
            return result;
        }

        /// <summary>
        /// The typed TransactionHistoryExtended returns NOT_IMPLEMENTED. This wrapper only guards
        /// that path.
        /// </summary>
        public TransactionExtendedSearchResult TransactionHistoryExtended(ImplementationDataObject data)
        {
            TransactionExtendedSearchResult result = null;
            try
            {
                result = TransactionHistoryExtended(data.MethodData as TransactionExtendedSearchOptions, data.appData,
                    data.iEvent);
            }
            catch (Exception ex)
            {
                if (result == null)
                {
                    result = new TransactionExtendedSearchResult();
                }
                var parameters = new Dictionary<string, string>();
                parameters.Add("ExternalServiceCallName", "ObnoNia");
                parameters.Add("ErrorCode",
                    GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                parameters.Add("ErrorDescription", "ProcessingError");
                result.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, parameters, true);
                EventServiceHelper.MakeLogEntry("ProcessingError", this.marsEvent, ex,
                    AppDomain.CurrentDomain.FriendlyName, Severity.Error);
                return result;
            }
            return result;
        }

        /// <summary>
        /// The result is built twice: first an echo of the caller's identity, which is returned
        /// only when validation fails, then the full result from ProcessAccountInfoResponse, which
        /// replaces it on success. The appData parameter is not read.
        /// </summary>
        public AccountInfoSearchResult AccountInfo(ParticipantIdentity participantIdentity,
            ApplicationData appData, IEvent iEvent)
        {

            AccountInfoSearchResult result = null;

            try
            {
                // Must come first. The validation log entry and InitializeProviderEvent, which
                // reads marsEvent.ClientName, both depend on it.
                this.marsEvent = iEvent;
                //Initialize Result Object
                result = InitializeAccountInfoResponse(participantIdentity);

                //Validate the Request
                ServiceStatus status = ValidateAccountInfoRequest(participantIdentity);

                // The comparison is numeric. The status code PopulateStatus set is compared with
                // the first '|' segment of the SUCCESS string, parsed as a long.
                if (status.StatusCode == GetStatusCodeFromErrorMessage(ErrorFields.SUCCESS))
                {
                    // Replaces the echo result completely. On success the caller's original
                    // accountParms are not carried over; only accountIdentifier is copied into the
                    // new result.
                    result = ProcessAccountInfoResponse(participantIdentity);
                }
                else
                {
                    result.status = status;
                }
            }
            catch
            {
                throw;
            }

            return result;
        }

        /// <summary>
        /// Always returns a result with a non-null participant. The caller's identity is attached
        /// by reference when present, so a validation failure reports back exactly what was sent.
        /// </summary>
        AccountInfoSearchResult InitializeAccountInfoResponse(ParticipantIdentity participantIdentity)
        {
            AccountInfoSearchResult result = null;
            try
            {
                result = new AccountInfoSearchResult();
                result.participant = new Participant();
                if (participantIdentity != null)
                {
                    result.participant.participantIdentity = participantIdentity;
                }
            }
            catch
            {
                throw;
            }
            return result;
        }

        ServiceStatus ValidateAccountInfoRequest(ParticipantIdentity participantIdentity)
        {
            ServiceStatus serviceCallStatus = null;

            try
            {
                // IsNullOrWhiteSpace rejects null, empty and blank identifiers alike. For example,
                // an identifier of three spaces gets PARTICIPANT_ERROR and no HTTP call is made.
                if (participantIdentity == null || string.IsNullOrWhiteSpace(participantIdentity.accountIdentifier))
                {
                    // The empty dictionary means no substitution happens, and because
                    // PopulateStatus strips braces only inside its parameter loop, any braces in
                    // the PARTICIPANT_ERROR detail text stay as written.
                    serviceCallStatus = PopulateStatus(ErrorFields.PARTICIPANT_ERROR,
                        new Dictionary<string, string>(), true);
                    EventServiceHelper.MakeLogEntry("Account Info - Missing AccountIdentifier(s)", this.marsEvent,
                        AppDomain.CurrentDomain.FriendlyName, "Missing AccountIdentifier(s)", Severity.Error);
                }
                else
                {
                    // Null parameters leave the SUCCESS detail text unchanged. Callers only check
                    // StatusCode.
                    serviceCallStatus = PopulateStatus(ErrorFields.SUCCESS, null, true);
                }
            }
            catch
            {
                throw;
            }

            return serviceCallStatus;
        }


        /// <summary>
        /// Two failure layers are kept apart. serviceCallStatus reports whether an HTTP response
        /// arrived at all. Inside a received response, the error flag marks a non-success HTTP
        /// status whose header codes need mapping.
        /// </summary>
        AccountInfoSearchResult ProcessAccountInfoResponse(
            ParticipantIdentity participantIdentity)
        {
            try
            {
                AccountInfoSearchResult result = new AccountInfoSearchResult();
                ServiceStatus serviceCallStatus;
                var obnoniaResponseObject =
                    InvokeObnoNiaForAccountInfo(participantIdentity, out serviceCallStatus);
                // Any status other than SUCCESS here means TIMEOUT or SUBSYTEM_EXCEPTION from the
                // Invoke step. That status is passed through unchanged in the else branch.
                if (serviceCallStatus.StatusCode == GetStatusCodeFromErrorMessage(ErrorFields.SUCCESS))
                {
                    if (obnoniaResponseObject != null)
                    {
                        // error is true only when the Invoke step built the response from a
                        // non-success HTTP reply. Its code and description come from headers and
                        // are null when those headers were absent; a null code falls to the
                        // default UNKNOWN_ERROR branch of the mapping.
                        if (obnoniaResponseObject.error)
                        {
                            result.status = GetMarsStatusFromObnoNiaResponse(
                                obnoniaResponseObject.errorResponse.lq_error_code,
                                obnoniaResponseObject.errorResponse.lq_error_code_description);
                        }
                        else
                        {
                            // Builds a new participant instead of filling the echo result. Only
                            // accountIdentifier comes from the request; everything else comes from
                            // the provider profile.
                            result.participant = new Participant();
                            result.participant.participantIdentity = new ParticipantIdentity();
                            result.participant.participantIdentity.accountIdentifier =
                                participantIdentity.accountIdentifier;
                            result.participant.pointBalance = new ParticipantPointBalance();
                            // The provider balance is stored as text in the host model through
                            // ToString.
                            result.participant.pointBalance.pointBalance =
                                obnoniaResponseObject.pointsBalance.ToString();
                            //Set Account Parms
                            result.participant.participantIdentity.accountParms = new Collection<AccountParm>();
                            // The provider's returnsNumber is exposed as the ParticipantIdentifier
                            // parm. CancelPoints and ReturnPoints read a parm by that name,
                            // compared case-insensitively, to build their refund path.
                            var participantIdentifier = new AccountParm();
                            participantIdentifier.parmName = "ParticipantIdentifier";
                            participantIdentifier.parmValue = obnoniaResponseObject.returnsNumber;
                            result.participant.participantIdentity.accountParms.Add(participantIdentifier);

                            // The provider tier is exposed under the parm name ProductSegment. Its
                            // value is copied as is, null included.
                            var productSegment = new AccountParm();
                            productSegment.parmName = "ProductSegment";
                            productSegment.parmValue = obnoniaResponseObject.tier;
                            result.participant.participantIdentity.accountParms.Add(productSegment);

                            //Populate Contact Information
                            result.participant.contactInformation = new IndividualInformation();
                            result.participant.contactInformation.contactInformation = new ParticipantDemographics();
                            result.participant.contactInformation.contactInformation.contactName = new ContactName();
                            result.participant.contactInformation.contactInformation.contactName.firstName =
                                obnoniaResponseObject.firstName;
                            result.participant.contactInformation.contactInformation.contactName.lastName =
                                obnoniaResponseObject.lastName;
                            result.participant.contactInformation.contactInformation.contactName.middleInitial =
                                obnoniaResponseObject.middleInitial;

                            //Populate Email
                            if (obnoniaResponseObject.emailAddresses != null &&
                                obnoniaResponseObject.emailAddresses.Count() > 0)
                            {
                                // A primary address is preferred. For example, with addresses [a
                                // (not primary), b (primary), c (primary)], the result is b, the
                                // first primary in list order.
                                var primaryEmailCollection =
                                    obnoniaResponseObject.emailAddresses.Where(e => e.primary)
                                        .Select(e => e.emailid);
                                if (primaryEmailCollection != null && primaryEmailCollection.Count() > 0)
                                {
                                    result.participant.contactInformation.contactInformation.emailAddress =
                                        primaryEmailCollection.First();
                                }
                                else
                                {
                                    // When no address is flagged primary, the first address in the
                                    // list is used even if its emailid is null. The outer Count
                                    // check guarantees First has an element.
                                    result.participant.contactInformation.contactInformation.emailAddress =
                                        obnoniaResponseObject.emailAddresses.Select(e => e.emailid).First();

                                }
                            }

                            //Populate Phone Numbers
                            if (obnoniaResponseObject.phoneNumbers != null &&
                                obnoniaResponseObject.phoneNumbers.Count > 0)
                            {
                                // The collection is created whenever the provider sent at least
                                // one number, so it can stay empty when no entry matches the four
                                // known types.
                                result.participant.contactInformation.contactInformation.contactNumbers =
                                    new Collection<ContactNumber>();

                                // Each type keeps only its first match, compared
                                // case-insensitively after ToUpper. For example, [Home:A, HOME:B,
                                // Pager:C] yields one HOME contact A. B is dropped as a duplicate,
                                // and C is dropped because PAGER is not one of the types handled
                                // here.
                                var workNumberCollection =
                                    obnoniaResponseObject.phoneNumbers.Where(
                                        p => p.phoneType != null && p.phoneType.ToUpper() == "WORK")
                                        .Select(p => p.number);
                                if (workNumberCollection != null && workNumberCollection.Count() > 0)
                                {
                                    ContactNumber contactNumber = new ContactNumber();
                                    contactNumber.phoneNumber = workNumberCollection.First();
                                    contactNumber.phoneType = PhoneType.WORK;
                                    result.participant.contactInformation.contactInformation.contactNumbers.Add(
                                        contactNumber);
                                }

                                // Entries with a null phoneType are skipped by the null test
                                // before ToUpper, so they never reach any type bucket.
                                var homeNumberCollection =
                                    obnoniaResponseObject.phoneNumbers.Where(
                                        p => p.phoneType != null && p.phoneType.ToUpper() == "HOME")
                                        .Select(p => p.number);
                                if (homeNumberCollection != null && homeNumberCollection.Count() > 0)
                                {
                                    ContactNumber contactNumber = new ContactNumber();
                                    contactNumber.phoneNumber = homeNumberCollection.First();
                                    contactNumber.phoneType = PhoneType.HOME;
                                    result.participant.contactInformation.contactInformation.contactNumbers.Add(
                                        contactNumber);
                                }


                                // The provider's MOBILE type maps to the host's PhoneType.CELL.
                                // The entries are added in a fixed order, WORK, HOME, CELL, FAX,
                                // whatever order the provider used.
                                var mobileNumberCollection =
                                    obnoniaResponseObject.phoneNumbers.Where(
                                        p => p.phoneType != null && p.phoneType.ToUpper() == "MOBILE")
                                        .Select(p => p.number);
                                if (mobileNumberCollection != null && mobileNumberCollection.Count() > 0)
                                {
                                    ContactNumber contactNumber = new ContactNumber();
                                    contactNumber.phoneNumber = mobileNumberCollection.First();
                                    contactNumber.phoneType = PhoneType.CELL;
                                    result.participant.contactInformation.contactInformation.contactNumbers.Add(
                                        contactNumber);
                                }

                                // FAX is the last of the four buckets. A profile with only fax
                                // numbers still yields a contacts collection with one entry.
                                var faxNumberCollection =
                                    obnoniaResponseObject.phoneNumbers.Where(
                                        p => p.phoneType != null && p.phoneType.ToUpper() == "FAX")
                                        .Select(p => p.number);
                                if (faxNumberCollection != null && faxNumberCollection.Count() > 0)
                                {
                                    ContactNumber contactNumber = new ContactNumber();
                                    contactNumber.phoneNumber = faxNumberCollection.First();
                                    contactNumber.phoneType = PhoneType.FAX;
                                    result.participant.contactInformation.contactInformation.contactNumbers.Add(
                                        contactNumber);
                                }
                            }

                            //Populate Address
                            if (obnoniaResponseObject.address != null)
                            {
                                // The provider sends at most one address object. It becomes a
                                // one-element address collection, and its fields are copied
                                // without checks, nulls included.
                                result.participant.contactInformation.contactInformation.addresses =
                                    new Collection<Address>();
                                Address address = new Address();
                                address.addressLine1 = obnoniaResponseObject.address.street;
                                address.addressLine2 = obnoniaResponseObject.address.street2;
                                address.city = obnoniaResponseObject.address.city;
                                address.countryCode = obnoniaResponseObject.address.countryCode;
                                address.postalCode = obnoniaResponseObject.address.postalCode;
                                address.stateProvince = obnoniaResponseObject.address.stateProvince;
                                result.participant.contactInformation.contactInformation.addresses.Add(address);

                            }
                            // Success is set only after the whole profile is mapped. An exception
                            // while mapping rethrows to the wrapper, which reports
                            // PROCESS_FAILURE.
                            result.status = PopulateStatus(ErrorFields.SUCCESS, new Dictionary<string, string>(), true);

                        }
                    }
                }
                else
                {
                    result.status = serviceCallStatus;
                }
                return result;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Performs the profile GET and returns a response plus a transport status. SUCCESS means
        /// some HTTP reply was received, whatever its status code. TIMEOUT or SUBSYTEM_EXCEPTION
        /// means none was usable, and then the caller ignores the returned object.
        /// </summary>
        PartnersReturnsProfile InvokeObnoNiaForAccountInfo(ParticipantIdentity participantIdentity,
            out ServiceStatus serviceCallStatus)
        {
            PartnersReturnsProfile response = null;
            serviceCallStatus = new ServiceStatus();
            // A missing BaseAddress setting leaves an empty string. new Uri("") then throws inside
            // the try block, and the call reports SUBSYTEM_EXCEPTION.
            var baseAddress = string.Empty;
            if (ConfigurationManager.AppSettings["BaseAddress"] != null)
            {
                baseAddress = ConfigurationManager.AppSettings["BaseAddress"];
            }
            try
            {
                // Creates the child event named with the Profile operation and records it in the
                // Initiated state before any network work.
                InitializeProviderEvent(marsEvent, "Profile");
                EventServiceHelper.MakeLogEntry("Sending AccountInfo Request to ObnoNia", providerEvent,
                    AppDomain.CurrentDomain.FriendlyName,
                    participantIdentity.accountIdentifier, Severity.Verbose);
                // Restamps the start time after the event was created and the request logged, so
                // the finished record's start marks the moment just before the HTTP request.
                providerEvent.StartDateTime = DateTime.Now;
                int timeout;
                using HttpClient client = new HttpClient();
                // TimeOut is read in milliseconds. "30000" gives 30 seconds, and a missing or
                // non-numeric value gives 60 seconds. A value of zero, or a negative other than
                // -1, makes the Timeout setter throw, which surfaces as SUBSYTEM_EXCEPTION.
                client.Timeout = int.TryParse(ConfigurationManager.AppSettings["TimeOut"], out timeout)
                    ? TimeSpan.FromMilliseconds(timeout)
                    : TimeSpan.FromMilliseconds(60000);
                // The API key is decrypted from configuration on every call and sent as a default
                // header on this short-lived client.
                client.DefaultRequestHeaders.Add("apikey", GetAPIKey());
                // The participant's account identifier goes in the LQ_AUTH_KEY header. The profile
                // request carries no body and no participant in the path.
                client.DefaultRequestHeaders.Add("LQ_AUTH_KEY", participantIdentity.accountIdentifier);

                // ProfileUri is resolved relative to this base. A relative path is appended to it,
                // while an absolute ProfileUri would override it.
                client.BaseAddress = new Uri(baseAddress);

                using HttpResponseMessage httpResponse = client.GetAsync(ConfigurationManager.AppSettings["ProfileUri"]).Result;
                // Blocking on .Result wraps any failure, including a timeout, in an
                // AggregateException. The first catch below depends on that wrapping. The body is
                // read before the status check, but only the success branch deserializes it.
                string responseBody = httpResponse.Content.ReadAsStringAsync().Result;
                if (httpResponse.IsSuccessStatusCode)
                {
                    // Deserializes the JSON body into the profile type. A body that does not fit
                    // that type throws here and is reported as SUBSYTEM_EXCEPTION.
                    response = serializer.Deserialize<PartnersReturnsProfile>(responseBody);
                }
                else
                {
                    // For a non-success status the error details come from response headers, not
                    // the body. Only the first value of each header is kept, and a missing header
                    // leaves its field null.
                    var header = httpResponse.Headers;
                    response = new PartnersReturnsProfile();
                    response.error = true;
                    response.errorResponse = new ErrorResponse();
                    IEnumerable<string> values;
                    if (header.TryGetValues("lq_error_code", out values))
                    {
                        response.errorResponse.lq_error_code = values.First();
                    }
                    if (header.TryGetValues("lq_error_code_description", out values))
                    {
                        response.errorResponse.lq_error_code_description = values.First();
                    }
                    if (header.TryGetValues("lq_error_type", out values))
                    {
                        response.errorResponse.lq_error_type = values.First();
                    }
                }

                // The provider event is marked Completed for any HTTP status, because it records
                // that a reply arrived. The business error is carried separately in
                // response.error.
                UpdateProviderEvent(Mode.Completed);
                EventServiceHelper.MakeLogEntry("Received AccountInfo Response from ObnoNia", providerEvent,
                    AppDomain.CurrentDomain.FriendlyName,
                    response, Severity.Verbose);
                // Reached only after a reply was turned into a response object, whether a success
                // or a mapped error.
                serviceCallStatus = PopulateStatus(ErrorFields.SUCCESS, new Dictionary<string, string>(), true);
            }
            catch (AggregateException timedOut) when (timedOut.InnerException is System.Threading.Tasks.TaskCanceledException)
            {
                // HttpClient reports its own timeout as a canceled task, and .Result wraps that in
                // an AggregateException. That case alone maps to TIMEOUT.
                UpdateProviderEvent(Mode.Error);
                serviceCallStatus = PopulateStatus(ErrorFields.TIMEOUT, new Dictionary<string, string>(), true);
                EventServiceHelper.MakeLogEntry("ProcessingError", providerEvent, timedOut,
                    AppDomain.CurrentDomain.FriendlyName, Severity.Error);
            }
            catch (Exception ex)
            {
                // Everything else ends here: configuration errors, transport faults, bad JSON and
                // failures while recording the event. If the response was already built, it is
                // still returned, but the non-SUCCESS status makes callers ignore it.
                UpdateProviderEvent(Mode.Error);
                serviceCallStatus = PopulateStatus(ErrorFields.SUBSYTEM_EXCEPTION, new Dictionary<string, string>(),
                    true);
                EventServiceHelper.MakeLogEntry("ProcessingError", providerEvent, ex,
                    AppDomain.CurrentDomain.FriendlyName, Severity.Error);
            }
            return response;
        }

        /// <summary>
        /// The appData parameter is not read. Validation here checks the ParticipantIdentifier
        /// account parm rather than accountIdentifier, because the cancel endpoint takes the
        /// participant from the request path.
        /// </summary>
        CancelPointsSearchResult CancelPoints(CancelPointsSearchOptions searchOptions, ApplicationData appData,
            IEvent iEvent)
        {
            CancelPointsSearchResult result = null;
            try
            {
                this.marsEvent = iEvent;
                //Initialize Result Object
                result = InitializeCancelPointsResponse();

                //Validate the Request
                ServiceStatus status = ValidateCancelPointsRequest(searchOptions);

                if (status.StatusCode == GetStatusCodeFromErrorMessage(ErrorFields.SUCCESS))
                {
                    //Build Request
                    var obnoNiaRequest = BuildCancelPointsRequest(searchOptions);
                    // The request is built only after validation passes, so the builder and the
                    // Invoke step can rely on a matching account parm being present.
                    result = ProcessCancelPointsResponse(searchOptions, obnoNiaRequest);
                }
                else
                {
                    result.status = status;
                }
            }
            catch
            {
                throw;
            }

            return result;
        }

        CancelPointsSearchResult InitializeCancelPointsResponse()
        {
            CancelPointsSearchResult result = null;
            try
            {
                result = new CancelPointsSearchResult();
            }
            catch
            {
                throw;
            }
            return result;
        }

        /// <summary>
        /// Always returns a request carrying the configured PartnerId and RefundCode. The
        /// transaction fields are set only when cancelInformation is present, so without it the
        /// POST carries null ids and a zero point count.
        /// </summary>
        RefundsRequest BuildCancelPointsRequest(CancelPointsSearchOptions searchOptions)
        {
            RefundsRequest obnoNiaRequest;
            try
            {
                obnoNiaRequest = new RefundsRequest();
                obnoNiaRequest.partnerId = new PartnerId();
                obnoNiaRequest.partnerId.id = ConfigurationManager.AppSettings["PartnerId"];
                obnoNiaRequest.refundCode = new RefundCode();
                obnoNiaRequest.refundCode.code = ConfigurationManager.AppSettings["RefundCode"];
                if (searchOptions != null && searchOptions.cancelDetails != null &&
                    searchOptions.cancelDetails.cancelInformation != null)
                {
                    obnoNiaRequest.pointsBankTransactionId = new PointsBankTransactionId();
                    // The original points-bank transaction reference identifies what is being
                    // refunded, and invoiceId becomes the partner-side transaction id.
                    obnoNiaRequest.pointsBankTransactionId.id =
                        searchOptions.cancelDetails.cancelInformation.originalTransactionReferenceCode;
                    obnoNiaRequest.partnerTransactionId = new PartnerTransactionId();
                    obnoNiaRequest.partnerTransactionId.id = searchOptions.cancelDetails.cancelInformation.invoiceId;
                    // A missing pointAmount becomes 0. If pointAmount is a floating or decimal
                    // type, Convert.ToInt64 rounds to the nearest whole number, ties to even,
                    // instead of truncating, so 2.5 becomes 2 and 3.5 becomes 4.
                    obnoNiaRequest.numberOfPoints = searchOptions.cancelDetails.cancelInformation.pointAmount.HasValue
                        ? Convert.ToInt64(searchOptions.cancelDetails.cancelInformation.pointAmount)
                        : 0;
                    obnoNiaRequest.description = searchOptions.cancelDetails.cancelInformation.pointDescription;
                }
            }
            catch
            {
                throw;
            }
            return obnoNiaRequest;
        }

        /// <summary>
        /// Accepts the request only when an account parm whose name upper-cases to
        /// PARTICIPANTIDENTIFIER has a non-empty value. For example, a parm named
        /// "participantIdentifier" with value "P1" passes, while the same parm with value "" fails
        /// with PARTICIPANT_ERROR.
        /// </summary>
        ServiceStatus ValidateCancelPointsRequest(CancelPointsSearchOptions searchOptions)
        {
            ServiceStatus serviceCallStatus = null;
            string participantId = null;
            try
            {

                if (searchOptions != null && searchOptions.participantIdentity != null &&
                    searchOptions.participantIdentity.accountParms != null &&
                    searchOptions.participantIdentity.accountParms.Count() > 0)
                {
                    // With several matching parms, only the first one in collection order is
                    // checked. InvokeObnoNiaForCancelPoints picks that same first match through
                    // FirstOrDefault.
                    if (searchOptions.participantIdentity.accountParms.Any(p => p.parmName!=null && p.parmName.ToUpper()==participantIdentifier))
                    {
                        var accountParmCollection = searchOptions.participantIdentity.accountParms.Where(p => p.parmName != null && p.parmName.ToUpper() == participantIdentifier);
                        if (accountParmCollection.Count() != 0)
                        {
                            participantId = accountParmCollection.ElementAt(0).parmValue;
                        }
                    }
                }
                // IsNullOrEmpty allows a whitespace-only value, unlike the accountIdentifier
                // checks that use IsNullOrWhiteSpace. Such a value passes into the refunds path
                // unchanged.
                if (string.IsNullOrEmpty(participantId))
                {
                    serviceCallStatus = PopulateStatus(ErrorFields.PARTICIPANT_ERROR,
                        new Dictionary<string, string>(), true);
                    EventServiceHelper.MakeLogEntry("CancelPoints - Missing AccountIdentifier(s)", this.marsEvent,
                        AppDomain.CurrentDomain.FriendlyName, "Missing AccountIdentifier(s)", Severity.Error);
                }
                else
                {
                    serviceCallStatus = PopulateStatus(ErrorFields.SUCCESS, null, true);
                }
            }
            catch
            {
                throw;
            }

            return serviceCallStatus;
        }

        /// <summary>
        /// Maps a received refund reply to the host result. On success the provider's id becomes
        /// the transaction reference code; a header error is mapped through
        /// GetMarsStatusFromObnoNiaResponse.
        /// </summary>
        CancelPointsSearchResult ProcessCancelPointsResponse(
            CancelPointsSearchOptions searchOptions, RefundsRequest cancelPointsRequest)
        {
            try
            {
                CancelPointsSearchResult result = new CancelPointsSearchResult();
                var response = InvokeObnoNiaForCancelPoints(searchOptions, cancelPointsRequest,
                    out ServiceStatus serviceCallStatus);
                if (serviceCallStatus.StatusCode == GetStatusCodeFromErrorMessage(ErrorFields.SUCCESS))
                {
                    if (response != null)
                    {
                        if (response.error)
                        {
                            result.status = GetMarsStatusFromObnoNiaResponse(response.errorResponse.lq_error_code,
                                response.errorResponse.lq_error_code_description);
                        }
                        else
                        {
                            result.transactionInformation = new TransactionInformation();
                            // This id is the provider's reference for the new refund transaction
                            // and the only data copied back on success.
                            result.transactionInformation.transactionReferenceCode = response.id;
                            result.status = PopulateStatus(ErrorFields.SUCCESS, new Dictionary<string, string>(),
                                true);
                        }
                    }
                }
                else
                {
                    result.status = serviceCallStatus;
                }
                return result;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Makes the refund POST. Unlike the profile and points calls, it sends no LQ_AUTH_KEY
        /// header; the participant is identified by the ParticipantIdentifier value placed in the
        /// path.
        /// </summary>
        RefundsResponse InvokeObnoNiaForCancelPoints(CancelPointsSearchOptions searchOptions,
            RefundsRequest cancelPointsRequest, out ServiceStatus serviceCallStatus)
        {
            RefundsResponse response = null;
            serviceCallStatus = new ServiceStatus();
            var baseAddress = string.Empty;
            var participantId = string.Empty;
            var refundsUri = string.Empty;
            if (ConfigurationManager.AppSettings["BaseAddress"] != null)
            {
                baseAddress = ConfigurationManager.AppSettings["BaseAddress"];
            }
            try
            {
                // Validation has already guaranteed a matching parm with a non-empty value, so
                // FirstOrDefault finds one and parmValue is safe to read here.
                participantId = searchOptions.participantIdentity.accountParms.FirstOrDefault(p => p.parmName!=null &&p.parmName.ToUpper()==participantIdentifier).parmValue;
                // The Refunds operation name is shared with ReturnPoints, so cancel and return
                // calls are recorded under the same provider event service.
                InitializeProviderEvent(marsEvent, "Refunds");
                EventServiceHelper.MakeLogEntry("Sending CancelPoints request to ObnoNia", providerEvent,
                    AppDomain.CurrentDomain.FriendlyName,
                    cancelPointsRequest, Severity.Verbose);
                providerEvent.StartDateTime = DateTime.Now;
                int timeout;
                using HttpClient client = new HttpClient();
                client.Timeout = int.TryParse(ConfigurationManager.AppSettings["TimeOut"], out timeout)
                    ? TimeSpan.FromMilliseconds(timeout)
                    : TimeSpan.FromMilliseconds(60000);
                client.DefaultRequestHeaders.Add("apikey", GetAPIKey());

                client.BaseAddress = new Uri(baseAddress);

                // HTTP POST
                string json = serializer.Serialize(cancelPointsRequest);
                using StringContent stringContent = new StringContent(json, Encoding.UTF8, "application/json");

                // RefundsUri is a composite format string with the participant as {0}. For
                // example, a setting of "a/{0}/b" with participant "P1" gives "a/P1/b". A missing
                // setting makes string.Format throw, and the call reports SUBSYTEM_EXCEPTION.
                refundsUri = string.Format(ConfigurationManager.AppSettings["RefundsUri"], participantId);
                using HttpResponseMessage httpResponse = client.PostAsync(refundsUri, stringContent).Result;
                string responseBody = httpResponse.Content.ReadAsStringAsync().Result;

                if (httpResponse.IsSuccessStatusCode)
                {
                    // A success body is read as a RefundsResponse whose id is copied into the host
                    // result by ProcessCancelPointsResponse.
                    response = serializer.Deserialize<RefundsResponse>(responseBody);
                }
                else
                {
                    // Error details come from the same three headers as the profile call. The
                    // unmodified body is not parsed on this path.
                    var header = httpResponse.Headers;
                    response = new RefundsResponse();
                    response.error = true;
                    response.errorResponse = new ErrorResponse();
                    IEnumerable<string> values;
                    if (header.TryGetValues("lq_error_code", out values))
                    {
                        response.errorResponse.lq_error_code = values.First();
                    }
                    if (header.TryGetValues("lq_error_code_description", out values))
                    {
                        response.errorResponse.lq_error_code_description = values.First();
                    }
                    if (header.TryGetValues("lq_error_type", out values))
                    {
                        response.errorResponse.lq_error_type = values.First();
                    }
                }

                // Completed records that a reply arrived, even if it carried an error status.
                UpdateProviderEvent(Mode.Completed);
                EventServiceHelper.MakeLogEntry("Received CancelPoints Response from ObnoNia", providerEvent,
                    AppDomain.CurrentDomain.FriendlyName,
                    response, Severity.Verbose);
                serviceCallStatus = PopulateStatus(ErrorFields.SUCCESS, new Dictionary<string, string>(), true);
            }
            catch (AggregateException timedOut) when (timedOut.InnerException is System.Threading.Tasks.TaskCanceledException)
            {
                // Same timeout detection as the other Invoke methods: .Result wraps HttpClient's
                // cancellation in an AggregateException.
                UpdateProviderEvent(Mode.Error);
                serviceCallStatus = PopulateStatus(ErrorFields.TIMEOUT, new Dictionary<string, string>(), true);
                EventServiceHelper.MakeLogEntry("ProcessingError", providerEvent, timedOut, AppDomain.CurrentDomain.FriendlyName,
                    Severity.Error);
            }
            catch (Exception ex)
            {
                // Configuration, serialization and event-recording failures all end up here as
                // SUBSYTEM_EXCEPTION.
                UpdateProviderEvent(Mode.Error);
                serviceCallStatus = PopulateStatus(ErrorFields.SUBSYTEM_EXCEPTION, new Dictionary<string, string>(),
                    true);
                EventServiceHelper.MakeLogEntry("ProcessingError", providerEvent, ex,
                    AppDomain.CurrentDomain.FriendlyName, Severity.Error);
            }
            return response;
        }

        /// <summary>
        /// Same flow as AccountInfo and the same profile endpoint, but the result carries only the
        /// identity and contact details, without the point balance or the ParticipantIdentifier and
        /// ProductSegment parms. The appData parameter is not read.
        /// </summary>
        public DemographicsSearchResult Demographics(
            ParticipantIdentity participantIdentity, ApplicationData appData, IEvent iEvent)
        {
            DemographicsSearchResult result = null;
            try
            {
                // Stored before validation so the validation log entry and the provider event
                // refer to this call.
                this.marsEvent = iEvent;

                //Initialize Result Object
                result = InitializeDemographicsResponse(participantIdentity);

                //Validate the Request
                ServiceStatus status = ValidateDemographicsRequest(participantIdentity);

                if (status.StatusCode == GetStatusCodeFromErrorMessage(ErrorFields.SUCCESS))
                {
                    result = ProcessDemographicsResponse(participantIdentity);
                }
                else
                {
                    result.status = status;
                }
            }
            catch
            {
                throw;
            }

            return result;
        }

        /// <summary>
        /// Always yields a non-null participant. The caller's identity is attached by reference, so
        /// a rejected request returns the identity as given.
        /// </summary>
        DemographicsSearchResult InitializeDemographicsResponse(ParticipantIdentity participantIdentity)
        {
            DemographicsSearchResult result = null;
            try
            {
                result = new DemographicsSearchResult();
                result.participant = new Participant();
                if (participantIdentity != null)
                {
                    result.participant.participantIdentity = participantIdentity;
                }
            }
            catch
            {
                throw;
            }
            return result;
        }

        ServiceStatus ValidateDemographicsRequest(ParticipantIdentity participantIdentity)
        {
            ServiceStatus serviceCallStatus = null;

            try
            {
                // Null identities and blank identifiers fail here before any HTTP work.
                if (participantIdentity == null || string.IsNullOrWhiteSpace(participantIdentity.accountIdentifier))
                {
                    serviceCallStatus = PopulateStatus(ErrorFields.PARTICIPANT_ERROR,
                        new Dictionary<string, string>(), true);
                    EventServiceHelper.MakeLogEntry("Demographics - Missing AccountIdentifier(s)", this.marsEvent,
                        AppDomain.CurrentDomain.FriendlyName, "Missing AccountIdentifier(s)", Severity.Error);
                }
                else
                {
                    serviceCallStatus = PopulateStatus(ErrorFields.SUCCESS, null, true);
                }
            }
            catch
            {
                throw;
            }

            return serviceCallStatus;
        }

        /// <summary>
        /// Shares the contact mapping of ProcessAccountInfoResponse: the primary email or else the
        /// first one, one phone per type, and a single address.
        /// </summary>
        DemographicsSearchResult ProcessDemographicsResponse(
            ParticipantIdentity participantIdentity)
        {
            try
            {
                //Process Response
                DemographicsSearchResult result = new DemographicsSearchResult();
                ServiceStatus serviceCallStatus;
                var obnoniaResponseObject =
                    InvokeObnoNiaForDemographics(participantIdentity, out serviceCallStatus);
                // A non-SUCCESS transport status is passed back as it is, without mapping through
                // the provider error table.
                if (serviceCallStatus.StatusCode == GetStatusCodeFromErrorMessage(ErrorFields.SUCCESS))
                {
                    if (obnoniaResponseObject != null)
                    {
                        if (obnoniaResponseObject.error)
                        {
                            result.status = GetMarsStatusFromObnoNiaResponse(
                                obnoniaResponseObject.errorResponse.lq_error_code,
                                obnoniaResponseObject.errorResponse.lq_error_code_description);
                        }
                        else
                        {
                            // Only accountIdentifier is copied from the request; the provider's
                            // returnsNumber and tier are not exposed by this operation.
                            result.participant = new Participant();
                            result.participant.participantIdentity = new ParticipantIdentity();
                            result.participant.participantIdentity.accountIdentifier =
                                participantIdentity.accountIdentifier;
                            //Populate Contact Information
                            result.participant.contactInformation = new IndividualInformation();
                            result.participant.contactInformation.contactInformation = new ParticipantDemographics();
                            result.participant.contactInformation.contactInformation.contactName = new ContactName();
                            result.participant.contactInformation.contactInformation.contactName.firstName =
                                obnoniaResponseObject.firstName;
                            result.participant.contactInformation.contactInformation.contactName.lastName =
                                obnoniaResponseObject.lastName;
                            result.participant.contactInformation.contactInformation.contactName.middleInitial =
                                obnoniaResponseObject.middleInitial;

                            //Populate Email
                            if (obnoniaResponseObject.emailAddresses != null &&
                                obnoniaResponseObject.emailAddresses.Count() > 0)
                            {
                                // Picks the first address flagged primary, otherwise the first
                                // address overall. The outer Count check keeps First from running
                                // on an empty list.
                                var primaryEmailCollection =
                                    obnoniaResponseObject.emailAddresses.Where(e => e.primary)
                                        .Select(e => e.emailid);
                                if (primaryEmailCollection != null && primaryEmailCollection.Count() > 0)
                                {
                                    result.participant.contactInformation.contactInformation.emailAddress =
                                        primaryEmailCollection.First();
                                }
                                else
                                {
                                    result.participant.contactInformation.contactInformation.emailAddress =
                                        obnoniaResponseObject.emailAddresses.Select(e => e.emailid).First();

                                }
                            }

                            //Populate Phone Numbers
                            if (obnoniaResponseObject.phoneNumbers != null &&
                                obnoniaResponseObject.phoneNumbers.Count > 0)
                            {
                                result.participant.contactInformation.contactInformation.contactNumbers =
                                    new Collection<ContactNumber>();

                                // Each of WORK, HOME, MOBILE and FAX keeps only its first number,
                                // compared case-insensitively; any other phone type is dropped.
                                var workNumberCollection =
                                    obnoniaResponseObject.phoneNumbers.Where(
                                        p => p.phoneType != null && p.phoneType.ToUpper() == "WORK")
                                        .Select(p => p.number);
                                if (workNumberCollection != null && workNumberCollection.Count() > 0)
                                {
                                    ContactNumber contactNumber = new ContactNumber();
                                    contactNumber.phoneNumber = workNumberCollection.First();
                                    contactNumber.phoneType = PhoneType.WORK;
                                    result.participant.contactInformation.contactInformation.contactNumbers.Add(
                                        contactNumber);
                                }

                                var homeNumberCollection =
                                    obnoniaResponseObject.phoneNumbers.Where(
                                        p => p.phoneType != null && p.phoneType.ToUpper() == "HOME")
                                        .Select(p => p.number);
                                if (homeNumberCollection != null && homeNumberCollection.Count() > 0)
                                {
                                    ContactNumber contactNumber = new ContactNumber();
                                    contactNumber.phoneNumber = homeNumberCollection.First();
                                    contactNumber.phoneType = PhoneType.HOME;
                                    result.participant.contactInformation.contactInformation.contactNumbers.Add(
                                        contactNumber);
                                }


                                // MOBILE is stored as PhoneType.CELL, the same mapping AccountInfo
                                // uses.
                                var mobileNumberCollection =
                                    obnoniaResponseObject.phoneNumbers.Where(
                                        p => p.phoneType != null && p.phoneType.ToUpper() == "MOBILE")
                                        .Select(p => p.number);
                                if (mobileNumberCollection != null && mobileNumberCollection.Count() > 0)
                                {
                                    ContactNumber contactNumber = new ContactNumber();
                                    contactNumber.phoneNumber = mobileNumberCollection.First();
                                    contactNumber.phoneType = PhoneType.CELL;
                                    result.participant.contactInformation.contactInformation.contactNumbers.Add(
                                        contactNumber);
                                }

                                var faxNumberCollection =
                                    obnoniaResponseObject.phoneNumbers.Where(
                                        p => p.phoneType != null && p.phoneType.ToUpper() == "FAX")
                                        .Select(p => p.number);
                                if (faxNumberCollection != null && faxNumberCollection.Count() > 0)
                                {
                                    ContactNumber contactNumber = new ContactNumber();
                                    contactNumber.phoneNumber = faxNumberCollection.First();
                                    contactNumber.phoneType = PhoneType.FAX;
                                    result.participant.contactInformation.contactInformation.contactNumbers.Add(
                                        contactNumber);
                                }
                            }

                            //Populate Address
                            if (obnoniaResponseObject.address != null)
                            {
                                // The single provider address becomes a one-element collection.
                                result.participant.contactInformation.contactInformation.addresses =
                                    new Collection<Address>();
                                Address address = new Address();
                                address.addressLine1 = obnoniaResponseObject.address.street;
                                address.addressLine2 = obnoniaResponseObject.address.street2;
                                address.city = obnoniaResponseObject.address.city;
                                address.countryCode = obnoniaResponseObject.address.countryCode;
                                address.postalCode = obnoniaResponseObject.address.postalCode;
                                address.stateProvince = obnoniaResponseObject.address.stateProvince;
                                result.participant.contactInformation.contactInformation.addresses.Add(address);

                            }
                            // Set only after all contact fields are mapped without an exception.
                            result.status = PopulateStatus(ErrorFields.SUCCESS, new Dictionary<string, string>(), true);


                        }
                    }
                }
                else
                {
                    result.status = serviceCallStatus;
                }
                return result;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// The same profile GET as the account-info call, recorded under the Profile operation but
        /// with its own log messages.
        /// </summary>
        PartnersReturnsProfile InvokeObnoNiaForDemographics(ParticipantIdentity participantIdentity,
            out ServiceStatus serviceCallStatus)
        {
            PartnersReturnsProfile response = null;
            serviceCallStatus = new ServiceStatus();
            var baseAddress = string.Empty;
            
            if (ConfigurationManager.AppSettings["BaseAddress"] != null)
            {
                baseAddress = ConfigurationManager.AppSettings["BaseAddress"];
            }
            try
            {
                InitializeProviderEvent(marsEvent, "Profile");
                EventServiceHelper.MakeLogEntry("Sending Demographics Request to ObnoNia", providerEvent,
                    AppDomain.CurrentDomain.FriendlyName,
                    participantIdentity.accountIdentifier, Severity.Verbose);
                // Restamped so the recorded duration starts at the HTTP request rather than at the
                // event's creation.
                providerEvent.StartDateTime = DateTime.Now;
                int timeout;
                using HttpClient client = new HttpClient();
                // Timeout is in milliseconds, with a 60-second fallback when the setting is
                // missing or not an integer.
                client.Timeout = int.TryParse(ConfigurationManager.AppSettings["TimeOut"], out timeout)
                    ? TimeSpan.FromMilliseconds(timeout)
                    : TimeSpan.FromMilliseconds(60000);
                client.DefaultRequestHeaders.Add("apikey", GetAPIKey());
                // The account identifier is sent as the LQ_AUTH_KEY header; validation has already
                // ruled out a blank one.
                client.DefaultRequestHeaders.Add("LQ_AUTH_KEY", participantIdentity.accountIdentifier);

                client.BaseAddress = new Uri(baseAddress);

                using HttpResponseMessage httpResponse = client.GetAsync(ConfigurationManager.AppSettings["ProfileUri"]).Result;
                string responseBody = httpResponse.Content.ReadAsStringAsync().Result;
                if (httpResponse.IsSuccessStatusCode)
                {
                    // A success body is read as the full profile, and the caller uses only its
                    // contact fields.
                    response = serializer.Deserialize<PartnersReturnsProfile>(responseBody);
                }
                else
                {
                    // Only the first value of each lq_error header is used, and absent headers
                    // leave null fields.
                    var header = httpResponse.Headers;
                    response = new PartnersReturnsProfile();
                    response.error = true;
                    response.errorResponse = new ErrorResponse();
                    IEnumerable<string> values;
                    if (header.TryGetValues("lq_error_code", out values))
                    {
                        response.errorResponse.lq_error_code = values.First();
                    }
                    if (header.TryGetValues("lq_error_code_description", out values))
                    {
                        response.errorResponse.lq_error_code_description = values.First();
                    }
                    if (header.TryGetValues("lq_error_type", out values))
                    {
                        response.errorResponse.lq_error_type = values.First();
                    }
                }

                UpdateProviderEvent(Mode.Completed);
                EventServiceHelper.MakeLogEntry("Received Demographics Response from ObnoNia", providerEvent,
                    AppDomain.CurrentDomain.FriendlyName,
                    response, Severity.Verbose);
                // SUCCESS here means a reply was received. Business failures travel in
                // response.error.
                serviceCallStatus = PopulateStatus(ErrorFields.SUCCESS, new Dictionary<string, string>(), true);
            }
            catch (AggregateException timedOut) when (timedOut.InnerException is System.Threading.Tasks.TaskCanceledException)
            {
                // A timed-out request is recognised by the TaskCanceledException inside the
                // AggregateException.
                UpdateProviderEvent(Mode.Error);
                serviceCallStatus = PopulateStatus(ErrorFields.TIMEOUT, new Dictionary<string, string>(), true);
                EventServiceHelper.MakeLogEntry("ProcessingError", providerEvent, timedOut,
                    AppDomain.CurrentDomain.FriendlyName, Severity.Error);
            }
            catch (Exception ex)
            {
                // Any other failure, including a missing BaseAddress or an undecryptable API key,
                // maps to SUBSYTEM_EXCEPTION.
                UpdateProviderEvent(Mode.Error);
                serviceCallStatus = PopulateStatus(ErrorFields.SUBSYTEM_EXCEPTION, new Dictionary<string, string>(),
                    true);
                EventServiceHelper.MakeLogEntry("ProcessingError", providerEvent, ex,
                    AppDomain.CurrentDomain.FriendlyName, Severity.Error);
            }
            return response;
        }

        /// <summary>
        /// Returns the balance for one account. The appData parameter is not read, and the flow
        /// matches AccountInfo but calls the points endpoint.
        /// </summary>
        public PointBalanceSearchResult PointBalance(ParticipantIdentity participantIdentity,
            ApplicationData appData, IEvent iEvent)
        {
            PointBalanceSearchResult result = null;
            try
            {
                // Assigned first because validation logging and the provider event read it.
                this.marsEvent = iEvent;
                //Initialize Result Object
                result = InitializePointBalanceResponse(participantIdentity);

                //Validate the Request
                ServiceStatus status = ValidatePointBalanceRequest(participantIdentity);

                if (status.StatusCode == GetStatusCodeFromErrorMessage(ErrorFields.SUCCESS))
                {
                    result = ProcessPointBalanceResponse(participantIdentity);
                }
                else
                {
                    result.status = status;
                }
            }
            catch
            {
                throw;
            }

            return result;
        }

        /// <summary>
        /// Echoes the caller's identity into a new participant so a validation failure still
        /// identifies the account.
        /// </summary>
        PointBalanceSearchResult InitializePointBalanceResponse(ParticipantIdentity participantIdentity)
        {
            PointBalanceSearchResult result = null;
            try
            {
                result = new PointBalanceSearchResult();
                result.participant = new Participant();
                if (participantIdentity != null)
                {
                    result.participant.participantIdentity = participantIdentity;
                }
            }
            catch
            {
                throw;
            }
            return result;
        }

        ServiceStatus ValidatePointBalanceRequest(ParticipantIdentity participantIdentity)
        {
            ServiceStatus serviceCallStatus = null;

            try
            {
                // A null identity, or a null or blank identifier, fails validation with
                // PARTICIPANT_ERROR.
                if (participantIdentity == null || string.IsNullOrWhiteSpace(participantIdentity.accountIdentifier))
                {
                    serviceCallStatus = PopulateStatus(ErrorFields.PARTICIPANT_ERROR,
                        new Dictionary<string, string>(), true);
                    EventServiceHelper.MakeLogEntry("PointBalance - Missing AccountIdentifier(s)", this.marsEvent,
                        AppDomain.CurrentDomain.FriendlyName, "Missing AccountIdentifier(s)", Severity.Error);
                }
                else
                {
                    serviceCallStatus = PopulateStatus(ErrorFields.SUCCESS, null, true);
                }
            }
            catch
            {
                throw;
            }

            return serviceCallStatus;
        }

        /// <summary>
        /// Maps the points reply. A header error goes through the provider code table, while a
        /// transport failure status is returned unchanged.
        /// </summary>
        PointBalanceSearchResult ProcessPointBalanceResponse(
            ParticipantIdentity participantIdentity)
        {
            try
            {
                PointBalanceSearchResult result = new PointBalanceSearchResult();
                var obnoniaResponseObject =
                    InvokeObnoNiaForPointBalance(participantIdentity, out ServiceStatus serviceCallStatus);
                if (serviceCallStatus.StatusCode == GetStatusCodeFromErrorMessage(ErrorFields.SUCCESS))
                {
                    if (obnoniaResponseObject != null)
                    {
                        if (obnoniaResponseObject.error)
                        {
                            result.status = GetMarsStatusFromObnoNiaResponse(
                                obnoniaResponseObject.errorResponse.lq_error_code,
                                obnoniaResponseObject.errorResponse.lq_error_code_description);
                        }
                        else
                        {
                            // The result holds only the balance text and the account identifier
                            // copied from the request.
                            result.participant = new Participant();
                            result.participant.pointBalance = new ParticipantPointBalance();
                            // The provider's balance is stored as text through ToString.
                            result.participant.pointBalance.pointBalance =
                                obnoniaResponseObject.pointsBalance.ToString();
                            result.participant.participantIdentity = new ParticipantIdentity();
                            result.participant.participantIdentity.accountIdentifier =
                                participantIdentity.accountIdentifier;
                            result.status = PopulateStatus(ErrorFields.SUCCESS, new Dictionary<string, string>(),
                                true);
                        }
                    }
                }
                else
                {
                    result.status = serviceCallStatus;
                }
                return result;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// A GET to the PointsUri setting with the account identifier in the LQ_AUTH_KEY header,
        /// recorded under the Points operation.
        /// </summary>
        PointsBalanceResponse InvokeObnoNiaForPointBalance(ParticipantIdentity participantIdentity,
            out ServiceStatus serviceCallStatus)
        {
            PointsBalanceResponse response = null;
            serviceCallStatus = new ServiceStatus();
            var baseAddress = string.Empty;
            if (ConfigurationManager.AppSettings["BaseAddress"] != null)
            {
                baseAddress = ConfigurationManager.AppSettings["BaseAddress"];
            }
            try
            {
                InitializeProviderEvent(marsEvent, "Points");
                EventServiceHelper.MakeLogEntry("Sending PointBalance request to ObnoNia", providerEvent,
                    AppDomain.CurrentDomain.FriendlyName,
                    participantIdentity.accountIdentifier, Severity.Verbose);
                providerEvent.StartDateTime = DateTime.Now;
                int timeout;
                using HttpClient client = new HttpClient();
                // Millisecond timeout from configuration, defaulting to 60 seconds when the
                // setting is missing or not an integer.
                client.Timeout = int.TryParse(ConfigurationManager.AppSettings["TimeOut"], out timeout)
                    ? TimeSpan.FromMilliseconds(timeout)
                    : TimeSpan.FromMilliseconds(60000);
                client.DefaultRequestHeaders.Add("apikey", GetAPIKey());
                client.DefaultRequestHeaders.Add("LQ_AUTH_KEY", participantIdentity.accountIdentifier);

                client.BaseAddress = new Uri(baseAddress);

                using HttpResponseMessage httpResponse = client.GetAsync(ConfigurationManager.AppSettings["PointsUri"]).Result;
                string responseBody = httpResponse.Content.ReadAsStringAsync().Result;
                if (httpResponse.IsSuccessStatusCode)
                {
                    // Deserializes into PointsBalanceResponse, whose pointsBalance the caller
                    // turns into text.
                    response = serializer.Deserialize<PointsBalanceResponse>(responseBody);
                }
                else
                {
                    // For non-success statuses, error code, description and type come from
                    // response headers.
                    var header = httpResponse.Headers;
                    response = new PointsBalanceResponse();
                    response.error = true;
                    response.errorResponse = new ErrorResponse();
                    IEnumerable<string> values;
                    if (header.TryGetValues("lq_error_code", out values))
                    {
                        response.errorResponse.lq_error_code = values.First();
                    }
                    if (header.TryGetValues("lq_error_code_description", out values))
                    {
                        response.errorResponse.lq_error_code_description = values.First();
                    }
                    if (header.TryGetValues("lq_error_type", out values))
                    {
                        response.errorResponse.lq_error_type = values.First();
                    }
                }

                // Marked Completed whenever a reply arrived, including error replies.
                UpdateProviderEvent(Mode.Completed);
                EventServiceHelper.MakeLogEntry("Received PointBalance Response from ObnoNia", providerEvent,
                    AppDomain.CurrentDomain.FriendlyName,
                    response, Severity.Verbose);
                serviceCallStatus = PopulateStatus(ErrorFields.SUCCESS, new Dictionary<string, string>(), true);
            }
            catch (AggregateException timedOut) when (timedOut.InnerException is System.Threading.Tasks.TaskCanceledException)
            {
                // An HttpClient timeout maps to TIMEOUT.
                UpdateProviderEvent(Mode.Error);
                serviceCallStatus = PopulateStatus(ErrorFields.TIMEOUT, new Dictionary<string, string>(), true);
                EventServiceHelper.MakeLogEntry("ProcessingError", providerEvent, timedOut,
                    AppDomain.CurrentDomain.FriendlyName, Severity.Error);
            }
            catch (Exception ex)
            {
                // All other failures map to SUBSYTEM_EXCEPTION. A partly built response is then
                // ignored by the caller.
                UpdateProviderEvent(Mode.Error);
                serviceCallStatus = PopulateStatus(ErrorFields.SUBSYTEM_EXCEPTION, new Dictionary<string, string>(),
                    true);
                EventServiceHelper.MakeLogEntry("ProcessingError", providerEvent, ex,
                    AppDomain.CurrentDomain.FriendlyName, Severity.Error);
            }
            return response;
        }

        /// <summary>
        /// Redemption validates accountIdentifier, which goes in the LQ_AUTH_KEY header, rather
        /// than the ParticipantIdentifier parm that refunds use. The appData parameter is not read.
        /// </summary>
        public RedeemPointsSearchResult RedeemPoints(
            RedeemPointsSearchOptions searchOptions, ApplicationData appData, IEvent iEvent)
        {
            RedeemPointsSearchResult result = null;
            try
            {
                // Stored before anything else so validation logging and the Redemptions provider
                // event use this call's event.
                this.marsEvent = iEvent;
                //Initialize Result Object
                result = InitializeRedeemPointsResponse();

                //Validate the Request
                ServiceStatus status = ValidateRedeemPointsRequest(searchOptions);

                if (status.StatusCode == GetStatusCodeFromErrorMessage(ErrorFields.SUCCESS))
                {
                    //Build Request
                    var obnoniaRequest = BuildRedeemPointsRequest(searchOptions);
                    result = ProcessRedeemPointsResponse(obnoniaRequest, searchOptions);
                }
                else
                {
                    result.status = status;
                }
            }
            catch
            {
                throw;
            }

            return result;
        }

        /// <summary>
        /// Returns an empty result that carries only a status if validation fails.
        /// </summary>
        RedeemPointsSearchResult InitializeRedeemPointsResponse()
        {
            RedeemPointsSearchResult result = null;
            try
            {
                result = new RedeemPointsSearchResult();
            }
            catch
            {
                throw;
            }
            return result;
        }

        ServiceStatus ValidateRedeemPointsRequest(RedeemPointsSearchOptions searchOptions)
        {
            ServiceStatus serviceCallStatus = null;

            try
            {
                // The checks short-circuit in order, so a null searchOptions never dereferences
                // participantIdentity. A blank identifier is rejected the same way as a missing
                // one.
                if (searchOptions == null || searchOptions.participantIdentity == null ||
                    string.IsNullOrWhiteSpace(searchOptions.participantIdentity.accountIdentifier))
                {
                    serviceCallStatus = PopulateStatus(ErrorFields.PARTICIPANT_ERROR,
                        new Dictionary<string, string>(), true);
                    EventServiceHelper.MakeLogEntry("RedeemPoints - Missing AccountIdentifier(s)", this.marsEvent,
                        AppDomain.CurrentDomain.FriendlyName, "Missing AccountIdentifier(s)", Severity.Error);
                }
                else
                {
                    serviceCallStatus = PopulateStatus(ErrorFields.SUCCESS, null, true);
                }
            }
            catch
            {
                throw;
            }

            return serviceCallStatus;
        }

        /// <summary>
        /// Returns null only for null options, which validation already rules out. Without
        /// redemptionInformation, only the configured PartnerId and RedeemCode are set, so the POST
        /// carries no invoice id and a zero point count.
        /// </summary>
        RedemptionsRequest BuildRedeemPointsRequest(RedeemPointsSearchOptions searchOptions)
        {
            RedemptionsRequest obnoniaRequest = null;
            try
            {
                if (searchOptions != null)
                {
                    obnoniaRequest = new RedemptionsRequest();
                    obnoniaRequest.partnerId = new PartnerId();
                    obnoniaRequest.partnerId.id = ConfigurationManager.AppSettings["PartnerId"];
                    obnoniaRequest.redeemCode = new RedeemCode();
                    obnoniaRequest.redeemCode.code = ConfigurationManager.AppSettings["RedeemCode"];

                    if (searchOptions.redemptionDetails != null && searchOptions.redemptionDetails.redemptionInformation != null)
                    {
                        obnoniaRequest.partnerTransactionId = new PartnerTransactionId();
                        obnoniaRequest.partnerTransactionId.id = searchOptions.redemptionDetails.redemptionInformation.invoiceId;
                        // A missing pointAmount becomes 0. If pointAmount is fractional,
                        // Convert.ToInt64 rounds to the nearest whole number with ties to even, so
                        // 2.5 gives 2.
                        obnoniaRequest.numberOfPoints = searchOptions.redemptionDetails.redemptionInformation.pointAmount.HasValue ? Convert.ToInt64(searchOptions.redemptionDetails.redemptionInformation.pointAmount) : 0;
                        obnoniaRequest.description = searchOptions.redemptionDetails.redemptionInformation.pointDescription;
                    }
                 }
            }
            catch
            {
                throw;
            }
            return obnoniaRequest;
        }

        /// <summary>
        /// Maps the redemption reply. On success the provider id becomes the transaction reference;
        /// a header error is mapped through the provider code table.
        /// </summary>
        RedeemPointsSearchResult ProcessRedeemPointsResponse(
            RedemptionsRequest obnoNiaRequest, RedeemPointsSearchOptions searchOptions)
        {
            try
            {
                //Process Response
                RedeemPointsSearchResult result = new RedeemPointsSearchResult();
                var response = InvokeObnoNiaForRedeemPoints(obnoNiaRequest, searchOptions,
                    out ServiceStatus serviceCallStatus);
                if (serviceCallStatus.StatusCode == GetStatusCodeFromErrorMessage(ErrorFields.SUCCESS))
                {
                    if (response != null)
                    {
                        if (response.error)
                        {
                            result.status = GetMarsStatusFromObnoNiaResponse(response.errorResponse.lq_error_code,
                                response.errorResponse.lq_error_code_description);
                        }
                        else
                        {
                            result.transactionInformation = new TransactionInformation();
                            // The provider's redemption id is the reference a later cancel or
                            // return would send back as originalTransactionReferenceCode.
                            result.transactionInformation.transactionReferenceCode = response.id;
                            result.status = PopulateStatus(ErrorFields.SUCCESS, new Dictionary<string, string>(),
                                true);
                        }
                    }
                }
                else
                {
                    result.status = serviceCallStatus;
                }
                return result;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// POSTs the serialized redemption request to the fixed RedemptionsUri. Unlike refunds, the
        /// participant travels in the LQ_AUTH_KEY header and not in the path.
        /// </summary>
        RedemptionsResponse InvokeObnoNiaForRedeemPoints(RedemptionsRequest obnoNiaRequest,
            RedeemPointsSearchOptions searchOptions, out ServiceStatus serviceCallStatus)
        {
            RedemptionsResponse response = null;
            serviceCallStatus = new ServiceStatus();
            var baseAddress = string.Empty;

            if (ConfigurationManager.AppSettings["BaseAddress"] != null)
            {
                baseAddress = ConfigurationManager.AppSettings["BaseAddress"];
            }
            try
            {
                // Recorded under the Redemptions operation, separate from the Refunds events of
                // cancel and return.
                InitializeProviderEvent(marsEvent, "Redemptions");
                EventServiceHelper.MakeLogEntry("Sending RedeemPoints request to ObnoNia", providerEvent,
                    AppDomain.CurrentDomain.FriendlyName,
                    obnoNiaRequest, Severity.Verbose);
                // Restamped just before the request so the recorded duration covers the HTTP
                // exchange.
                providerEvent.StartDateTime = DateTime.Now;
                int timeout;
                using HttpClient client = new HttpClient();
                // Millisecond timeout with a 60-second fallback.
                client.Timeout = int.TryParse(ConfigurationManager.AppSettings["TimeOut"], out timeout)
                    ? TimeSpan.FromMilliseconds(timeout)
                    : TimeSpan.FromMilliseconds(60000);
                client.DefaultRequestHeaders.Add("apikey", GetAPIKey());
                // Validation guarantees searchOptions and participantIdentity are non-null and the
                // identifier non-blank here.
                client.DefaultRequestHeaders.Add("LQ_AUTH_KEY", searchOptions.participantIdentity.accountIdentifier);

                client.BaseAddress = new Uri(baseAddress);

                // HTTP POST
                string json = serializer.Serialize(obnoNiaRequest);
                using StringContent stringContent = new StringContent(json, Encoding.UTF8, "application/json");

                using HttpResponseMessage httpResponse =
                    client.PostAsync(ConfigurationManager.AppSettings["RedemptionsUri"], stringContent).Result;
                string responseBody = httpResponse.Content.ReadAsStringAsync().Result;

                if (httpResponse.IsSuccessStatusCode)
                {
                    // A success body is read as a RedemptionsResponse carrying the new id.
                    response = serializer.Deserialize<RedemptionsResponse>(responseBody);
                }
                else
                {
                    // Error details come from the lq_error headers, using the first value of each.
                    var header = httpResponse.Headers;
                    response = new RedemptionsResponse();
                    response.error = true;
                    response.errorResponse = new ErrorResponse();
                    IEnumerable<string> values;
                    if (header.TryGetValues("lq_error_code", out values))
                    {
                        response.errorResponse.lq_error_code = values.First();
                    }
                    if (header.TryGetValues("lq_error_code_description", out values))
                    {
                        response.errorResponse.lq_error_code_description = values.First();
                    }
                    if (header.TryGetValues("lq_error_type", out values))
                    {
                        response.errorResponse.lq_error_type = values.First();
                    }
                }

                // Completed whenever a reply arrived, including error replies.
                UpdateProviderEvent(Mode.Completed);
                EventServiceHelper.MakeLogEntry("Received RedeemPoints Response from ObnoNia", providerEvent,
                    AppDomain.CurrentDomain.FriendlyName,
                    response, Severity.Verbose);
                serviceCallStatus = PopulateStatus(ErrorFields.SUCCESS, new Dictionary<string, string>(), true);
            }
            catch (AggregateException timedOut) when (timedOut.InnerException is System.Threading.Tasks.TaskCanceledException)
            {
                // HttpClient's cancellation on timeout arrives wrapped by .Result and maps to
                // TIMEOUT.
                UpdateProviderEvent(Mode.Error);
                serviceCallStatus = PopulateStatus(ErrorFields.TIMEOUT, new Dictionary<string, string>(), true);
                EventServiceHelper.MakeLogEntry("ProcessingError", providerEvent, timedOut,
                    AppDomain.CurrentDomain.FriendlyName, Severity.Error);
            }
            catch (Exception ex)
            {
                // All other failures map to SUBSYTEM_EXCEPTION.
                UpdateProviderEvent(Mode.Error);
                serviceCallStatus = PopulateStatus(ErrorFields.SUBSYTEM_EXCEPTION, new Dictionary<string, string>(),
                    true);
                EventServiceHelper.MakeLogEntry("ProcessingError", providerEvent, ex,
                    AppDomain.CurrentDomain.FriendlyName, Severity.Error);
            }
            return response;
        }

        /// <summary>
        /// Follows the cancel flow: the same validation on the ParticipantIdentifier parm, the same
        /// RefundsRequest type and the same refunds endpoint, filled from returnDetails instead of
        /// cancelDetails. The appData parameter is not read.
        /// </summary>
        public ReturnPointsSearchResult ReturnPoints(
            ReturnPointsSearchOptions searchOptions, ApplicationData appData, IEvent iEvent)
        {
            ReturnPointsSearchResult result = null;
            try
            {
                // Assigned first so later logging and the Refunds provider event attach to this
                // call.
                this.marsEvent = iEvent;
                //Initialize Result Object
                result = InitializeReturnPointsResponse();

                //Validate the Request
                ServiceStatus status = ValidateReturnPointsRequest(searchOptions);

                if (status.StatusCode == GetStatusCodeFromErrorMessage(ErrorFields.SUCCESS))
                {
                    //Build Request
                    var obnoniaRequest = BuildReturnPointsRequest(searchOptions);
                    result = ProcessReturnPointsResponse(obnoniaRequest, searchOptions);
                }
                else
                {
                    result.status = status;
                }
            }
            catch
            {
                throw;
            }

            return result;
        }

        /// <summary>
        /// Returns an empty result that is used only when validation fails.
        /// </summary>
        ReturnPointsSearchResult InitializeReturnPointsResponse()
        {
            ReturnPointsSearchResult result = null;
            try
            {
                result = new ReturnPointsSearchResult();
            }
            catch
            {
                throw;
            }
            return result;
        }

        /// <summary>
        /// Same rule as ValidateCancelPointsRequest: the first account parm whose name upper-cases
        /// to PARTICIPANTIDENTIFIER must have a non-empty value.
        /// </summary>
        ServiceStatus ValidateReturnPointsRequest(ReturnPointsSearchOptions searchOptions)
        {
            ServiceStatus serviceCallStatus = null;
            string participantId = null;

            try
            {
                if (searchOptions != null && searchOptions.participantIdentity != null &&
                   searchOptions.participantIdentity.accountParms != null &&
                   searchOptions.participantIdentity.accountParms.Count() > 0)
                {
                    if (searchOptions.participantIdentity.accountParms.Any(p => p.parmName != null && p.parmName.ToUpper() == participantIdentifier))
                    {
                        var accountParmCollection = searchOptions.participantIdentity.accountParms.Where(p => p.parmName != null && p.parmName.ToUpper() == participantIdentifier);
                        if (accountParmCollection.Count() != 0)
                        {
                            // Only the first matching parm counts, the same one
                            // InvokeObnoNiaForReturnPoints later reads.
                            participantId = accountParmCollection.ElementAt(0).parmValue;
                        }
                    }
                }
                // An empty or missing value fails. A whitespace-only value passes, since only
                // IsNullOrEmpty is checked.
                if (string.IsNullOrEmpty(participantId))
                {
                    serviceCallStatus = PopulateStatus(ErrorFields.PARTICIPANT_ERROR,
                        new Dictionary<string, string>(), true);
                    EventServiceHelper.MakeLogEntry("ReturnPoints - Missing AccountIdentifier(s)", this.marsEvent,
                        AppDomain.CurrentDomain.FriendlyName, "Missing AccountIdentifier(s)", Severity.Error);
                }
                else
                {
                    serviceCallStatus = PopulateStatus(ErrorFields.SUCCESS, null, true);
                }
            }
            catch
            {
                throw;
            }

            return serviceCallStatus;
        }

        /// <summary>
        /// Always sets the configured PartnerId and RefundCode. The original transaction reference,
        /// invoice id, point count and description are set only when returnInformation is present.
        /// </summary>
        RefundsRequest BuildReturnPointsRequest(ReturnPointsSearchOptions searchOptions)
        {
            RefundsRequest obnoniaRequest = null;
            try
            {
                obnoniaRequest = new RefundsRequest();
                obnoniaRequest.partnerId = new PartnerId();
                obnoniaRequest.partnerId.id = ConfigurationManager.AppSettings["PartnerId"];
                obnoniaRequest.refundCode = new RefundCode();
                obnoniaRequest.refundCode.code = ConfigurationManager.AppSettings["RefundCode"];
                if (searchOptions != null && searchOptions.returnDetails != null &&
                    searchOptions.returnDetails.returnInformation != null)
                {
                    obnoniaRequest.pointsBankTransactionId = new PointsBankTransactionId();
                    obnoniaRequest.partnerTransactionId = new PartnerTransactionId();
                    obnoniaRequest.pointsBankTransactionId.id =
                        searchOptions.returnDetails.returnInformation.originalTransactionReferenceCode;
                    obnoniaRequest.partnerTransactionId.id = searchOptions.returnDetails.returnInformation.invoiceId;
                    // A missing pointAmount becomes 0. If it is fractional, Convert.ToInt64 rounds
                    // to nearest with ties to even rather than truncating.
                    obnoniaRequest.numberOfPoints = searchOptions.returnDetails.returnInformation.pointAmount.HasValue
                        ? Convert.ToInt64(searchOptions.returnDetails.returnInformation.pointAmount)
                        : 0;
                    obnoniaRequest.description = searchOptions.returnDetails.returnInformation.pointDescription;
                }
            }
            catch
            {
                throw;
            }
            return obnoniaRequest;
        }

        /// <summary>
        /// Maps the refund reply into the return result. The provider's id becomes the transaction
        /// reference on success.
        /// </summary>
        ReturnPointsSearchResult ProcessReturnPointsResponse(
            RefundsRequest obnoNiaRequest, ReturnPointsSearchOptions searchOptions)
        {
            try
            {
                ReturnPointsSearchResult result = new ReturnPointsSearchResult();
                var response = InvokeObnoNiaForReturnPoints(searchOptions, obnoNiaRequest,
                    out ServiceStatus serviceCallStatus);
                if (serviceCallStatus.StatusCode == GetStatusCodeFromErrorMessage(ErrorFields.SUCCESS))
                {
                    if (response != null)
                    {
                        if (response.error)
                        {
                            result.status = GetMarsStatusFromObnoNiaResponse(response.errorResponse.lq_error_code,
                                response.errorResponse.lq_error_code_description);
                        }
                        else
                        {
                            result.transactionInformation = new TransactionInformation();
                            result.transactionInformation.transactionReferenceCode = response.id;
                            result.status = PopulateStatus(ErrorFields.SUCCESS, new Dictionary<string, string>(),
                                true);
                        }
                    }
                }
                else
                {
                    result.status = serviceCallStatus;
                }
                return result;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// The same refund POST as InvokeObnoNiaForCancelPoints. The participant goes in the path,
        /// and only the apikey header is added.
        /// </summary>
        RefundsResponse InvokeObnoNiaForReturnPoints(ReturnPointsSearchOptions searchOptions,
            RefundsRequest obnoNiaRequest, out ServiceStatus serviceCallStatus)
        {
            RefundsResponse response = null;
            serviceCallStatus = new ServiceStatus();
            var baseAddress = string.Empty;
            var participantId = string.Empty;
            var refundsUri = string.Empty;

            if (ConfigurationManager.AppSettings["BaseAddress"] != null)
            {
                baseAddress = ConfigurationManager.AppSettings["BaseAddress"];
            }
            try
            {
                // Validation already ensured a matching parm exists, so FirstOrDefault returns it
                // and reading parmValue is safe.
                participantId = searchOptions.participantIdentity.accountParms.FirstOrDefault(p => p.parmName != null && p.parmName.ToUpper() == participantIdentifier).parmValue;
                InitializeProviderEvent(marsEvent, "Refunds");
                EventServiceHelper.MakeLogEntry("Sending ReturnPoints request to ObnoNia", providerEvent,
                    AppDomain.CurrentDomain.FriendlyName,
                    obnoNiaRequest, Severity.Verbose);
                providerEvent.StartDateTime = DateTime.Now;
                int timeout;
                using HttpClient client = new HttpClient();
                // Millisecond timeout, defaulting to 60 seconds when the setting is missing or not
                // an integer.
                client.Timeout = int.TryParse(ConfigurationManager.AppSettings["TimeOut"], out timeout)
                    ? TimeSpan.FromMilliseconds(timeout)
                    : TimeSpan.FromMilliseconds(60000);
                client.DefaultRequestHeaders.Add("apikey", GetAPIKey());

                client.BaseAddress = new Uri(baseAddress);

                // HTTP POST
                string json = serializer.Serialize(obnoNiaRequest);
                using StringContent stringContent = new StringContent(json, Encoding.UTF8, "application/json");


                // {0} in RefundsUri receives the participant id. A setting of "a/{0}/b" with "P1"
                // gives "a/P1/b"; without a {0}, the id is simply not used.
                refundsUri = string.Format(ConfigurationManager.AppSettings["RefundsUri"], participantId);
                using HttpResponseMessage httpResponse = client.PostAsync(refundsUri, stringContent).Result;
                string responseBody = httpResponse.Content.ReadAsStringAsync().Result;

                if (httpResponse.IsSuccessStatusCode)
                {
                    // A success body is read as a RefundsResponse whose id becomes the return's
                    // reference code.
                    response = serializer.Deserialize<RefundsResponse>(responseBody);
                }
                else
                {
                    // A non-success reply is reported through the lq_error headers, using the
                    // first value of each.
                    var header = httpResponse.Headers;
                    response = new RefundsResponse();
                    response.error = true;
                    response.errorResponse = new ErrorResponse();
                    IEnumerable<string> values;
                    if (header.TryGetValues("lq_error_code", out values))
                    {
                        response.errorResponse.lq_error_code = values.First();
                    }
                    if (header.TryGetValues("lq_error_code_description", out values))
                    {
                        response.errorResponse.lq_error_code_description = values.First();
                    }
                    if (header.TryGetValues("lq_error_type", out values))
                    {
                        response.errorResponse.lq_error_type = values.First();
                    }
                }

                // Completed means a reply arrived, whatever its status.
                UpdateProviderEvent(Mode.Completed);
                EventServiceHelper.MakeLogEntry("Received ReturnPoints Response from ObnoNia", providerEvent,
                    AppDomain.CurrentDomain.FriendlyName,
                    response, Severity.Verbose);
                serviceCallStatus = PopulateStatus(ErrorFields.SUCCESS, new Dictionary<string, string>(), true);
            }
            catch (AggregateException timedOut) when (timedOut.InnerException is System.Threading.Tasks.TaskCanceledException)
            {
                // A timeout maps to TIMEOUT.
                UpdateProviderEvent(Mode.Error);
                serviceCallStatus = PopulateStatus(ErrorFields.TIMEOUT, new Dictionary<string, string>(), true);
                EventServiceHelper.MakeLogEntry("ProcessingError", providerEvent, timedOut,
                    AppDomain.CurrentDomain.FriendlyName, Severity.Error);
            }
            catch (Exception ex)
            {
                // All other failures map to SUBSYTEM_EXCEPTION.
                UpdateProviderEvent(Mode.Error);
                serviceCallStatus = PopulateStatus(ErrorFields.SUBSYTEM_EXCEPTION, new Dictionary<string, string>(),
                    true);
                EventServiceHelper.MakeLogEntry("ProcessingError", providerEvent, ex,
                    AppDomain.CurrentDomain.FriendlyName, Severity.Error);
            }
            return response;
        }

        #endregion

        #region HelperMethods
        private string GetAPIKey()
        {
            // The APIKEY setting must hold Base64 text of the encrypted key. A missing setting
            // makes FromBase64String throw, which inside an Invoke method becomes
            // SUBSYTEM_EXCEPTION.
            return AESEncryptionDecryption.DecryptStringFromBytes_Aes(Convert.FromBase64String(ConfigurationManager.AppSettings["APIKEY"]));
        }

        /// <summary>
        /// Creates and records the child event for one provider call, named
        /// "ObnoNia.&lt;operation&gt;". It is recorded once here in the Initiated state and again
        /// by UpdateProviderEvent when the call ends, so each call writes two event records.
        /// </summary>
        private void InitializeProviderEvent(IEvent parentEvent, string operationName)
        {
            try
            {
                string serviceName = "ObnoNia";
                // ClientName comes from marsEvent, so the typed overload must have assigned it
                // already. The service code is the literal prefix plus a dot and the operation,
                // for example ObnoNia.Refunds.
                providerEvent = InitializeEvent(serviceName + "." + operationName, this.marsEvent.ClientName,
                    parentEvent);
                // InitializeEvent always builds an MMSEvent, so this cast yields a non-null event
                // to record.
                var mmsEvent = providerEvent as MMSEvent;
                EventServiceHelper.CreateEvent(mmsEvent);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Builds a child event tied to the caller's event. parentEvent must be non-null, because
        /// its TransactionID is read directly.
        /// </summary>
        private IEvent InitializeEvent(string serviceCode, string clientName, IEvent parentEvent)
        {
            IEvent result = null;
            try
            {
                result = new MMSEvent();
                // The parent link is set only when the parent is an MMSEvent; otherwise it stays
                // null, while the transaction id is still copied.
                result.ParentEvent = parentEvent as MMSEvent;
                result.EventID = Guid.NewGuid();
                // Sharing the parent's TransactionID groups the provider call's records with the
                // caller's request.
                result.TransactionID = parentEvent.TransactionID;
                // The numeric service id is looked up from the composed service code, so each
                // operation name maps to its own service entry.
                result.ServiceID = EventServiceHelper.GetServiceIdFromServiceCode(serviceCode);
                result.ClientName = clientName;
                result.StartDateTime = DateTime.Now;
                // New events start as Initiated. UpdateProviderEvent later moves them to Completed
                // or Error.
                result.Mode = Mode.Initiated;
            }
            catch
            {
                throw;
            }
            return result;
        }

        /// <summary>
        /// Returns the numeric first '|' segment of an error string. For example,
        /// "42|detail|message" gives 42. A null or blank input, or a non-numeric first segment,
        /// gives 0.
        /// </summary>
        long GetStatusCodeFromErrorMessage(string errorMessage)
        {
            long result = 0;
            try
            {
                if (!string.IsNullOrWhiteSpace(errorMessage))
                {
                    var statusValues = errorMessage.Split('|');
                    if (statusValues.Length > 0)
                    {
                        long.TryParse(statusValues[0], out result);
                    }
                }
            }
            catch
            {
                throw;
            }
            return result;
        }

        /// <summary>
        /// Builds a ServiceStatus from a '|'-separated string of code, detail text and status
        /// message. The string must be non-null, and when populateDetailedMessage is true it must
        /// have at least three segments.
        /// </summary>
        private ServiceStatus PopulateStatus(string errorMessage, Dictionary<string, string> parameters,
            bool populateDetailedMessage)
        {
            int status = 0;
            string detailedMessage;
            ServiceStatus result = null;
            try
            {
                result = new ServiceStatus();
                result.DetailedMessage = new Collection<string>();
                // With populateDetailedMessage true, values[1] and values[2] are both read, so a
                // string with fewer than three segments throws IndexOutOfRangeException. With it
                // false, values[2] is still read for StatusMessage.
                var values = errorMessage.Split('|');
                if (values.Length > 0)
                {
                    // Parsed as int, whereas GetStatusCodeFromErrorMessage parses a long. A first
                    // segment beyond the int range gives 0 here but its full value there, so the
                    // SUCCESS comparison would not match.
                    result.StatusCode = int.TryParse(values[0], out status) ? status : 0;
                    if (populateDetailedMessage)
                    {
                        // The detail text may hold placeholders in braces. For each parameter, the
                        // key is replaced by its value and then every brace is stripped. For
                        // example, with "Call {ExternalServiceCallName} failed" and
                        // ExternalServiceCallName = "ObnoNia", the result is "Call ObnoNia
                        // failed".
                        detailedMessage = values[1];
                        // The brace stripping happens only inside this loop. With null or empty
                        // parameters the detail text keeps its braces as written, and a key is
                        // replaced anywhere it occurs, not only inside braces.
                        if (parameters != null)
                        {
                            foreach (var parameter in parameters)
                            {
                                detailedMessage = detailedMessage.Replace(parameter.Key,
                                    parameter.Value);
                                detailedMessage = detailedMessage.Replace("{", "");
                                detailedMessage = detailedMessage.Replace("}", "");
                            }
                        }
                        // DetailedMessage holds at most one entry. With populateDetailedMessage
                        // false it stays an empty collection.
                        result.DetailedMessage.Add(detailedMessage);
                    }
                    // StatusMessage is set in both modes, so even UNKNOWN_ERROR, built without
                    // detail, carries it.
                    result.StatusMessage = values[2];
                }
            }
            catch
            {
                throw;
            }
            return result;
        }

        /// <summary>
        /// Maps a provider error code from the lq_error_code header to a host status group and
        /// copies the provider's description into DisplayMessage in every branch. A null code, from
        /// a missing header, goes to default.
        /// </summary>
        private ServiceStatus GetMarsStatusFromObnoNiaResponse(string errorCode, string message)
        {
            ServiceStatus result = null;
            try
            {
                switch (errorCode)
                {
                    // These four codes map to PARTICIPANT_ERROR.
                    case "117":
                    case "203":
                    case "226":
                    case "227":
                        result = PopulateStatus(ErrorFields.PARTICIPANT_ERROR, null, true);
                        result.DisplayMessage = message;
                        break;
                    // These six codes map to INVALID_REQUEST.
                    case "119":
                    case "11001":
                    case "11002":
                    case "11003":
                    case "11004":
                    case "11005":
                        result = PopulateStatus(ErrorFields.INVALID_REQUEST, null, true);
                        result.DisplayMessage = message;
                        break;
                    // These three codes map to PAYMENT_POINTS_ERROR.
                    case "225":
                    case "10002":
                    case "10003":
                        result = PopulateStatus(ErrorFields.PAYMENT_POINTS_ERROR, null, true);
                        result.DisplayMessage = message;
                        break;
                    case "10001":
                        // The only case that inspects the description. The match is exact and
                        // case-sensitive, so any other text, including a differently cased one,
                        // maps to INVALID_REQUEST.
                        if (message == "POINTS_BANK_TRANSACTION_ID_IS_NOT_FOUND")
                        {
                            result = PopulateStatus(ErrorFields.ORDER_REQUIRED, null, true);
                            result.DisplayMessage = message;
                        }
                        else
                        {
                            result = PopulateStatus(ErrorFields.INVALID_REQUEST, null, true);
                            result.DisplayMessage = message;
                        }
                        break;
                    // These two codes map to SUBSYTEM_EXCEPTION, the same status as a local
                    // transport failure, but here with the provider's description as
                    // DisplayMessage.
                    case "108":
                    case "228":
                        result = PopulateStatus(ErrorFields.SUBSYTEM_EXCEPTION, null, true);
                        result.DisplayMessage = message;
                        break;
                    default:
                         // Unlisted codes map to UNKNOWN_ERROR with false for detail, so
                         // DetailedMessage stays empty and only StatusMessage and DisplayMessage
                         // are filled.
                         result = PopulateStatus(ErrorFields.UNKNOWN_ERROR, null, false);
                        result.DisplayMessage = message;
                        break;
                }
            }
            catch
            {
                throw;
            }
            return result;

        }

        /// <summary>
        /// Records the second event for the current provider call with its end time and final mode.
        /// It acts on providerEvent, so InitializeProviderEvent must have run earlier in the same
        /// call.
        /// </summary>
        void UpdateProviderEvent(Mode mode)
        {
            try
            {
                providerEvent.EndDateTime = DateTime.Now;
                providerEvent.Mode = mode;
                var mmsEvent = providerEvent as MMSEvent;
                // CreateEvent is called a second time on the same event object, now carrying
                // EndDateTime and the final mode.
                EventServiceHelper.CreateEvent(mmsEvent);
            }
            catch
            {
                throw;
            }
        }
        #endregion

        ~ObnoNiaPointBankService()
        {
            // Runs only when Dispose was never called, because Dispose suppresses finalization. It
            // passes false, so no managed objects are touched.
            Dispose(false);
        }

        /// <summary>
        /// Marks the instance as disposed once, and later calls find the flag already set. The
        /// argument is not read.
        /// </summary>
        protected virtual void Dispose(bool disposeManagedResources)
        {
            // process only if mananged and unmanaged resources have
            // not been disposed of.
            if (!this.disposed)
            {
                this.disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // Because finalization is suppressed, the finalizer does not run after an explicit
            // Dispose.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Answers with the NOT_IMPLEMENTED status, makes no provider call, and logs the result at
        /// Verbose level under this call's event.
        /// </summary>
        public ReversePointsSearchResult ReversePoints(ReversePointsSearchOptions searchOptions, ApplicationData appData, IEvent iEvent)
        {
            ReversePointsSearchResult result = null;
            try
            {
                this.marsEvent = iEvent;
                result = new ReversePointsSearchResult();
                result.status = PopulateStatus(ErrorFields.NOT_IMPLEMENTED, null, true);
                EventServiceHelper.MakeLogEntry("ReversePointsResponse", this.marsEvent,
                    AppDomain.CurrentDomain.FriendlyName, result, Severity.Verbose);
            }
            catch
            {
                throw;
            }
            return result;
        }

        /// <summary>
        /// Answers with NOT_IMPLEMENTED and makes no provider call. searchOptions and appData are
        /// not read.
        /// </summary>
        public IssuePointsSearchResult IssuePoints(IssuePointsSearchOptions searchOptions, ApplicationData appData, IEvent iEvent)
        {
            IssuePointsSearchResult result = null;
            try
            {
                this.marsEvent = iEvent;
                result = new IssuePointsSearchResult();
                result.status = PopulateStatus(ErrorFields.NOT_IMPLEMENTED, null, true);
                EventServiceHelper.MakeLogEntry("IssuePointsResponse", this.marsEvent,
                    AppDomain.CurrentDomain.FriendlyName, result, Severity.Verbose);
            }
            catch
            {
                throw;
            }
            return result;
        }

        /// <summary>
        /// Returns NOT_IMPLEMENTED without contacting the provider. The result is logged at Verbose
        /// level.
        /// </summary>
        public TransactionSearchResult TransactionHistory(TransactionSearchOptions searchOptions, ApplicationData appData, IEvent iEvent)
        {
            TransactionSearchResult result = null;
            try
            {
                this.marsEvent = iEvent;
                result = new TransactionSearchResult();
                result.status = PopulateStatus(ErrorFields.NOT_IMPLEMENTED, null, true);
                EventServiceHelper.MakeLogEntry("TransactionHistoryResponse", this.marsEvent,
                    AppDomain.CurrentDomain.FriendlyName, result, Severity.Verbose);
            }
            catch
            {
                throw;
            }
            return result;
        }

        /// <summary>
        /// Returns NOT_IMPLEMENTED, and no points are held at the provider.
        /// </summary>
        public HoldPointsSearchResult HoldPoints(HoldPointsSearchOptions searchOptions, ApplicationData appData, IEvent iEvent)
        {
            HoldPointsSearchResult result = null;
            try
            {
                this.marsEvent = iEvent;
                result = new HoldPointsSearchResult();
                result.status = PopulateStatus(ErrorFields.NOT_IMPLEMENTED, null, true);
                EventServiceHelper.MakeLogEntry("HoldPointsResponse", this.marsEvent,
                    AppDomain.CurrentDomain.FriendlyName, result, Severity.Verbose);
            }
            catch
            {
                throw;
            }
            return result;
        }

        /// <summary>
        /// Returns NOT_IMPLEMENTED without any network check, so it says nothing about provider
        /// availability.
        /// </summary>
        public ServiceStausSearchResult ServiceStatusCheck(ServiceStatusCheckSearchOptions searchOptions, ApplicationData appData, IEvent iEvent)
        {
            ServiceStausSearchResult result = null;
            try
            {
                this.marsEvent = iEvent;
                result = new ServiceStausSearchResult();
                result.status = PopulateStatus(ErrorFields.NOT_IMPLEMENTED, null, true);
                EventServiceHelper.MakeLogEntry("ServiceStatusCheckResponse", this.marsEvent,
                    AppDomain.CurrentDomain.FriendlyName, result, Severity.Verbose);
            }
            catch
            {
                throw;
            }
            return result;
        }

        /// <summary>
        /// Returns NOT_IMPLEMENTED. A single balance is available through PointBalance.
        /// </summary>
        public AccountBalancesSearchResult AccountBalances(ParticipantIdentity participantIdentity, ApplicationData appData, IEvent iEvent)
        {
            AccountBalancesSearchResult result = null;
            try
            {
                this.marsEvent = iEvent;
                result = new AccountBalancesSearchResult();
                result.status = PopulateStatus(ErrorFields.NOT_IMPLEMENTED, null, true);
                EventServiceHelper.MakeLogEntry("AccountBalancesResponse", this.marsEvent,
                    AppDomain.CurrentDomain.FriendlyName, result, Severity.Verbose);
            }
            catch
            {
                throw;
            }

            return result;
        }

        /// <summary>
        /// Returns NOT_IMPLEMENTED and logs the result under this call's event.
        /// </summary>
        public TransactionExtendedSearchResult TransactionHistoryExtended(TransactionExtendedSearchOptions searchOptions, ApplicationData appData, IEvent iEvent)
        {
            TransactionExtendedSearchResult result = null;
            try
            {
                this.marsEvent = iEvent;
                result = new TransactionExtendedSearchResult();
                result.status = PopulateStatus(ErrorFields.NOT_IMPLEMENTED, null, true);
                EventServiceHelper.MakeLogEntry("TransactionHistoryExtendedResponse", this.marsEvent,
                    AppDomain.CurrentDomain.FriendlyName, result, Severity.Verbose);
            }
            catch
            {
                throw;
            }
            return result;
        }
       
        #region Constants
        /// <summary>
        /// Upper case because every comparison upper-cases the parm name first.
        /// "ParticipantIdentifier", the name AccountInfo writes, and "participantidentifier" both
        /// match.
        /// </summary>
        private const string participantIdentifier = "PARTICIPANTIDENTIFIER";
        #endregion

    }  
}
