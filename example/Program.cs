// Does the points-bank platform's part for one call: creates the plug-in, hands the named operation
// an ImplementationDataObject built from the arguments, and prints the result as JSON.
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using MarsFramework.Entities;
using MarsFramework.Interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Obvifen.MMS.Entities.Core;
using Obvifen.MMS.Entities.Participant;
using Obvifen.MMS.Entities.Performance;
using Obvifen.MMS.Entities.PointsBank;

namespace ObnoNia.Example
{
    public static class Program
    {
        private const string Usage = @"usage:
  AccountInfo|Demographics|PointBalance <accountIdentifier>
  RedeemPoints <accountIdentifier> <points> <invoiceId> <description>
  CancelPoints|ReturnPoints <participantIdentifier> <originalTransactionReferenceCode> <points> <invoiceId> <description>
  ReversePoints|IssuePoints|TransactionHistory|HoldPoints|ServiceStatusCheck|AccountBalances|TransactionHistoryExtended";

        /// <summary>
        /// Returns 2 with the usage text on standard error only when Call gives null, which happens
        /// for an unknown or missing operation name. Any result the bank returns exits with 0, even
        /// one whose status carries an error code, since that code only appears inside the printed
        /// JSON.
        /// </summary>
        public static int Main(string[] args)
        {
            var result = Call(new ObnoNiaPointBankService(), args);
            if (result == null)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }
            // StringEnumConverter writes enums by name, so a phone type of CELL prints as "CELL"
            // rather than its number 2.
            Console.WriteLine(JsonConvert.SerializeObject(result, Formatting.Indented, new StringEnumConverter()));
            return 0;
        }

        /// <summary>Calls the operation that args[0] names; null for an unknown one.</summary>
        public static object Call(IPointsBankImpl bank, params string[] args)
        {
            // A position past the end gives "" instead of throwing, so a short argument list still
            // reaches the bank with empty values. With no arguments at all, Arg(0) is "", which
            // falls to the default case and ends in the usage text.
            string Arg(int i) => i < args.Length ? args[i] : "";
            switch (Arg(0))
            {
                // These three operations send a bare ParticipantIdentity as MethodData, with only
                // accountIdentifier set from args[1].
                case "AccountInfo": return bank.AccountInfo(Data(Identity(Arg(1))));
                case "Demographics": return bank.Demographics(Data(Identity(Arg(1))));
                case "PointBalance": return bank.PointBalance(Data(Identity(Arg(1))));
                case "RedeemPoints":
                    // A redemption has no earlier transaction to refer to, so the reference is "";
                    // args[2..4] are points, invoice id and description.
                    return bank.RedeemPoints(Data(new RedeemPointsSearchOptions
                    {
                        participantIdentity = Identity(Arg(1)),
                        redemptionDetails = new RedemptionDetails { redemptionInformation = Information("", Arg(2), Arg(3), Arg(4)) }
                    }));
                case "CancelPoints":
                    // Cancel and return name the participant through an AccountParm rather than
                    // accountIdentifier. That shifts the rest by one: args[2] is the original
                    // reference and args[3..5] are points, invoice id and description.
                    return bank.CancelPoints(Data(new CancelPointsSearchOptions
                    {
                        participantIdentity = ByParticipantIdentifier(Arg(1)),
                        cancelDetails = new CancelDetails { cancelInformation = Information(Arg(2), Arg(3), Arg(4), Arg(5)) }
                    }));
                case "ReturnPoints":
                    return bank.ReturnPoints(Data(new ReturnPointsSearchOptions
                    {
                        participantIdentity = ByParticipantIdentifier(Arg(1)),
                        returnDetails = new ReturnDetails { returnInformation = Information(Arg(2), Arg(3), Arg(4), Arg(5)) }
                    }));
                // From here on, only args[0] is read and each operation gets empty options.
                // AccountBalances gets an empty ParticipantIdentity instead.
                case "ReversePoints": return bank.ReversePoints(Data(new ReversePointsSearchOptions()));
                case "IssuePoints": return bank.IssuePoints(Data(new IssuePointsSearchOptions()));
                case "TransactionHistory": return bank.TransactionHistory(Data(new TransactionSearchOptions()));
                case "HoldPoints": return bank.HoldPoints(Data(new HoldPointsSearchOptions()));
                case "ServiceStatusCheck": return bank.ServiceStatusCheck(Data(new ServiceStatusCheckSearchOptions()));
                case "AccountBalances": return bank.AccountBalances(Data(new ParticipantIdentity()));
                case "TransactionHistoryExtended":
                    return bank.TransactionHistoryExtended(Data(new TransactionExtendedSearchOptions()));
                default: return null;
            }
        }

        /// <summary>
        /// Each call builds a new event with new EventID and TransactionID Guids, so two calls
        /// never share a transaction id. ServiceID, ParentEvent and both times keep their defaults.
        /// </summary>
        public static ImplementationDataObject Data(object methodData)
        {
            return new ImplementationDataObject
            {
                MethodData = methodData,
                appData = new ApplicationData(),
                iEvent = new MMSEvent
                {
                    ClientName = "Example", EventID = Guid.NewGuid(), TransactionID = Guid.NewGuid(), Mode = Mode.Initiated
                }
            };
        }

        public static ParticipantIdentity Identity(string accountIdentifier)
        {
            return new ParticipantIdentity { accountIdentifier = accountIdentifier };
        }

        /// <summary>
        /// The parm name "ParticipantIdentifier" is the same key under which the tests read an
        /// account's identifier back from AccountInfo, for example "500100".
        /// </summary>
        private static ParticipantIdentity ByParticipantIdentifier(string participantIdentifier)
        {
            return new ParticipantIdentity
            {
                accountParms = new Collection<AccountParm>
                {
                    new AccountParm { parmName = "ParticipantIdentifier", parmValue = participantIdentifier }
                }
            };
        }

        /// <summary>
        /// The points text is parsed with NumberStyles.Number in the invariant culture. "300"
        /// becomes 300, "1,000.5" becomes 1000.5 and "-5" becomes -5. Text that does not parse,
        /// including "" from a missing argument, gives a null pointAmount instead of an exception.
        /// </summary>
        private static TransactionInformation Information(string reference, string points, string invoiceId,
            string description)
        {
            return new TransactionInformation
            {
                originalTransactionReferenceCode = reference,
                pointAmount = decimal.TryParse(points, NumberStyles.Number, CultureInfo.InvariantCulture, out var amount)
                    ? amount
                    : (decimal?)null,
                invoiceId = invoiceId,
                pointDescription = description
            };
        }
    }
}
