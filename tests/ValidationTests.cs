/*
 * Checks answers the service gives from its own checks: unsupported operations, participant
 * identities that fail validation, and an exception raised inside an operation. Each case builds
 * request data through Data and compares only the status code with Code of an ErrorFields value.
 * None of these cases needs a listener on the provider address.
 */
using System.Collections.ObjectModel;
using MarsFramework;
using MarsFramework.Interfaces;
using Obvifen.MMS.Entities.Core;
using Obvifen.MMS.Entities.Participant;
using Obvifen.MMS.Entities.PointsBank;
using Xunit;
using static ObnoNia.Example.Program;
using static ObnoNia.Tests.Platform;

namespace ObnoNia.Tests
{
    public class ValidationTests
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so each test gets its own service.
        /// </summary>
        private readonly IPointsBankImpl bank = new ObnoNiaPointBankService();

        [Fact]
        public void UnsupportedOperationsAnswerNotImplemented()
        {
            var notImplemented = Code(ErrorFields.NOT_IMPLEMENTED);
            // Empty option objects are passed, so the NOT_IMPLEMENTED answer must not depend on
            // any request field being filled.
            Assert.Equal(notImplemented, bank.ReversePoints(Data(new ReversePointsSearchOptions())).status.StatusCode);
            Assert.Equal(notImplemented, bank.IssuePoints(Data(new IssuePointsSearchOptions())).status.StatusCode);
            Assert.Equal(notImplemented, bank.TransactionHistory(Data(new TransactionSearchOptions())).status.StatusCode);
            Assert.Equal(notImplemented, bank.HoldPoints(Data(new HoldPointsSearchOptions())).status.StatusCode);
            Assert.Equal(notImplemented,
                bank.ServiceStatusCheck(Data(new ServiceStatusCheckSearchOptions())).status.StatusCode);
            // AccountBalances takes a bare ParticipantIdentity rather than an options object,
            // unlike the calls above it.
            Assert.Equal(notImplemented, bank.AccountBalances(Data(new ParticipantIdentity())).status.StatusCode);
            Assert.Equal(notImplemented,
                bank.TransactionHistoryExtended(Data(new TransactionExtendedSearchOptions())).status.StatusCode);
        }

        [Fact]
        public void MissingParticipantAnswersParticipantError()
        {
            var participantError = Code(ErrorFields.PARTICIPANT_ERROR);
            // An account identifier of a single space must give PARTICIPANT_ERROR for all four
            // operations, including RedeemPoints, where it is nested in the options.
            var blank = new ParticipantIdentity { accountIdentifier = " " };
            Assert.Equal(participantError, bank.AccountInfo(Data(blank)).status.StatusCode);
            Assert.Equal(participantError, bank.Demographics(Data(blank)).status.StatusCode);
            Assert.Equal(participantError, bank.PointBalance(Data(blank)).status.StatusCode);
            Assert.Equal(participantError,
                bank.RedeemPoints(Data(new RedeemPointsSearchOptions { participantIdentity = blank })).status.StatusCode);

            // Cancel and return need the ParticipantIdentifier parm; an account identifier alone is not enough.
            var withoutParm = new ParticipantIdentity
            {
                accountIdentifier = "AUTH-ADA",
                accountParms = new Collection<AccountParm> { new AccountParm { parmName = "ProductSegment", parmValue = "GOLD" } }
            };
            // The reference code and amount are filled, so the ParticipantIdentifier parm is the
            // only thing these cancel and return requests lack.
            var information = new TransactionInformation { originalTransactionReferenceCode = "R1", pointAmount = 10 };
            Assert.Equal(participantError, bank.CancelPoints(Data(new CancelPointsSearchOptions
            {
                participantIdentity = withoutParm, cancelDetails = new CancelDetails { cancelInformation = information }
            })).status.StatusCode);
            Assert.Equal(participantError, bank.ReturnPoints(Data(new ReturnPointsSearchOptions
            {
                participantIdentity = withoutParm, returnDetails = new ReturnDetails { returnInformation = information }
            })).status.StatusCode);
        }

        [Fact]
        public void AnExceptionInsideAnOperationGivesProcessFailure()
        {
            // Without the platform's event no provider event can be made, so the operation throws.
            var data = Data(Identity("AUTH-ADA"));
            // PointBalance must catch this exception and answer with a status; if it did not, the
            // call would throw and the test would fail before its asserts.
            data.iEvent = null;

            var status = bank.PointBalance(data).status;

            Assert.Equal(Code(ErrorFields.PROCESS_FAILURE), status.StatusCode);
            // Assert.Single requires exactly one detailed message, and that message must contain
            // ObnoNia.
            Assert.Contains("ObnoNia", Assert.Single(status.DetailedMessage));
        }
    }
}
