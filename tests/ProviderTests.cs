/*
 * Drives the plug-in end to end through Program.Call, passing the same argument lists the command
 * line takes, against the points service replacement on the configured BaseAddress. xUnit builds a
 * new instance of the class for each test, so the field initializers start a new replacement that
 * rereads members.json, and Dispose closes it before the next test claims the port. Each test
 * casts Call's object to the expected result type, checks the status code against the leading
 * number of an ErrorFields entry, and reads balances back with a second PointBalance call to see
 * the effect of a write.
 */
using System;
using System.Configuration;
using System.Linq;
using MarsFramework;
using MarsFramework.Interfaces;
using ObnoNia.PointsServiceReplacement;
using Obvifen.MMS.Entities.Core;
using Obvifen.MMS.Entities.PointsBank;
using Xunit;
using static ObnoNia.Example.Program;
using static ObnoNia.Tests.Platform;

namespace ObnoNia.Tests
{
    /// <summary>The operations that call the points service, against its replacement, started fresh for each test.</summary>
    public class ProviderTests : IDisposable
    {
        /// <summary>
        /// Starts listening in the field initializer, before any test body runs. Balances therefore
        /// begin at the members.json values in every test, whatever earlier tests redeemed or
        /// refunded.
        /// </summary>
        private readonly PointsService service = new PointsService(ConfigurationManager.AppSettings["BaseAddress"]);
        private readonly IPointsBankImpl bank = new ObnoNiaPointBankService();
        /// <summary>
        /// Code splits "200|Request completed|Success" on '|' and parses the first part, giving
        /// 200.
        /// </summary>
        private readonly int success = Code(ErrorFields.SUCCESS);

        public void Dispose()
        {
            service.Dispose();
        }

        /// <summary>
        /// A null from Call, for example from a misspelt operation name, passes through this cast
        /// as null for a class type. The test then fails at its first member access rather than
        /// here.
        /// </summary>
        private T Run<T>(params string[] args)
        {
            return (T)Call(bank, args);
        }

        private string Balance(string accountIdentifier)
        {
            // The balance is compared as a string because the point-balance entity holds it as
            // text.
            return Run<PointBalanceSearchResult>("PointBalance", accountIdentifier).participant.pointBalance.pointBalance;
        }

        [Fact]
        public void AccountInfoReturnsTheMember()
        {
            var result = Run<AccountInfoSearchResult>("AccountInfo", "AUTH-ADA");

            Assert.Equal(success, result.status.StatusCode);
            Assert.Equal("5000", result.participant.pointBalance.pointBalance);
            // ToDictionary throws on a repeated parm name, so this line also requires each name to
            // appear once.
            var parms = result.participant.participantIdentity.accountParms.ToDictionary(p => p.parmName, p => p.parmValue);
            Assert.Equal("500100", parms["ParticipantIdentifier"]);
            Assert.Equal("GOLD", parms["ProductSegment"]);
            var contact = result.participant.contactInformation.contactInformation;
            // Joining the parts with spaces checks first name, middle initial and last name in a
            // single assertion.
            Assert.Equal("Ada K Byron",
                contact.contactName.firstName + " " + contact.contactName.middleInitial + " " + contact.contactName.lastName);
            // Assert.Single fails on zero or on several addresses and returns the only one.
            var address = Assert.Single(contact.addresses);
            Assert.Equal("12 Analytical Way|Suite 3|Springfield|IL|62701|US", string.Join("|", address.addressLine1,
                address.addressLine2, address.city, address.stateProvince, address.postalCode, address.countryCode));
        }

        [Fact]
        public void AccountInfoKeepsThePrimaryEmailAndOneNumberPerType()
        {
            var ada = Run<AccountInfoSearchResult>("AccountInfo", "AUTH-ADA").participant.contactInformation
                .contactInformation;
            Assert.Equal("ada@example.com", ada.emailAddress);
            // Assert.Equal compares the sequences element by element, so the order WORK, HOME,
            // CELL, FAX is checked as well as the contents. phoneType prints by enum name.
            Assert.Equal(new[] { "WORK 555-0101", "HOME 555-0103", "CELL 555-0104", "FAX 555-0105" },
                ada.contactNumbers.Select(n => n.phoneType + " " + n.phoneNumber));

            // No primary email: the first one; PAGER dropped, "Mobile" matched without case.
            var alan = Run<AccountInfoSearchResult>("AccountInfo", "AUTH-ALAN").participant.contactInformation
                .contactInformation;
            Assert.Equal("alan@example.com", alan.emailAddress);
            var number = Assert.Single(alan.contactNumbers);
            Assert.Equal(PhoneType.CELL, number.phoneType);
            Assert.Equal("555-0202", number.phoneNumber);
        }

        [Fact]
        public void DemographicsReturnsContactDataWithoutBalance()
        {
            var result = Run<DemographicsSearchResult>("Demographics", "AUTH-ALAN");

            Assert.Equal(success, result.status.StatusCode);
            // Unlike AccountInfo, Demographics leaves both the balance and the account parms null.
            Assert.Null(result.participant.pointBalance);
            Assert.Null(result.participant.participantIdentity.accountParms);
            var contact = result.participant.contactInformation.contactInformation;
            Assert.Equal("Turing", contact.contactName.lastName);
            Assert.Equal("alan@example.com", contact.emailAddress);
            Assert.Equal(PhoneType.CELL, Assert.Single(contact.contactNumbers).phoneType);
            Assert.Equal("Milton Keynes", Assert.Single(contact.addresses).city);
        }

        [Fact]
        public void PointBalanceReturnsTheBalance()
        {
            var result = Run<PointBalanceSearchResult>("PointBalance", "AUTH-ALAN");

            Assert.Equal(success, result.status.StatusCode);
            Assert.Equal("250", result.participant.pointBalance.pointBalance);
        }

        [Fact]
        public void RedeemPointsTakesThePointsOff()
        {
            var result = Run<RedeemPointsSearchResult>("RedeemPoints", "AUTH-ADA", "300", "INV-1", "test order");

            Assert.Equal(success, result.status.StatusCode);
            Assert.False(string.IsNullOrEmpty(result.transactionInformation.transactionReferenceCode));
            // 5000 at the start minus the 300 redeemed gives 4700, read back through a separate
            // PointBalance call.
            Assert.Equal("4700", Balance("AUTH-ADA"));
        }

        [Fact]
        public void CancelPointsGivesTheRedemptionBack()
        {
            // The redemption's reference becomes the original reference of the cancel. "500100" is
            // the ParticipantIdentifier that AccountInfo reports for AUTH-ADA.
            var redemption = Run<RedeemPointsSearchResult>("RedeemPoints", "AUTH-ADA", "300", "INV-1", "test order")
                .transactionInformation.transactionReferenceCode;

            var result = Run<CancelPointsSearchResult>("CancelPoints", "500100", redemption, "300", "INV-1", "test order");

            Assert.Equal(success, result.status.StatusCode);
            // The cancel gets its own reference, distinct from the one it undoes; the balance goes
            // 5000 − 300 + 300 = 5000.
            Assert.NotEqual(redemption, result.transactionInformation.transactionReferenceCode);
            Assert.Equal("5000", Balance("AUTH-ADA"));
        }

        [Fact]
        public void ReturnPointsGivesPartOfTheRedemptionBack()
        {
            var redemption = Run<RedeemPointsSearchResult>("RedeemPoints", "AUTH-ADA", "300", "INV-1", "test order")
                .transactionInformation.transactionReferenceCode;

            var result = Run<ReturnPointsSearchResult>("ReturnPoints", "500100", redemption, "100", "INV-1", "test order");

            Assert.Equal(success, result.status.StatusCode);
            Assert.False(string.IsNullOrEmpty(result.transactionInformation.transactionReferenceCode));
            // Returning only part of the redemption: 5000 − 300 + 100 = 4800.
            Assert.Equal("4800", Balance("AUTH-ADA"));
        }

        [Fact]
        public void ProviderErrorsAreMappedWithTheProviderDescription()
        {
            // Each case expects the service's error text to come back unchanged in DisplayMessage,
            // while StatusCode carries the matching platform code. An unknown auth key gives 404
            // MEMBER_NOT_FOUND from the replacement, and the test expects the platform code 401.
            var unknownMember = Run<AccountInfoSearchResult>("AccountInfo", "AUTH-NOBODY").status;
            Assert.Equal(Code(ErrorFields.PARTICIPANT_ERROR), unknownMember.StatusCode);
            Assert.Equal("MEMBER_NOT_FOUND", unknownMember.DisplayMessage);

            // "0" parses to 0, which the replacement rejects because the number of points must be
            // positive; the test expects 400.
            var noPoints = Run<RedeemPointsSearchResult>("RedeemPoints", "AUTH-ADA", "0", "INV-1", "test order").status;
            Assert.Equal(Code(ErrorFields.INVALID_REQUEST), noPoints.StatusCode);
            Assert.Equal("NUMBER_OF_POINTS_MUST_BE_POSITIVE", noPoints.DisplayMessage);

            // 251 is one point more than the 250 balance that PointBalanceReturnsTheBalance reads
            // for AUTH-ALAN; the test expects 402.
            var tooMany = Run<RedeemPointsSearchResult>("RedeemPoints", "AUTH-ALAN", "251", "INV-1", "test order").status;
            Assert.Equal(Code(ErrorFields.PAYMENT_POINTS_ERROR), tooMany.StatusCode);
            Assert.Equal("INSUFFICIENT_POINTS_BALANCE", tooMany.DisplayMessage);

            // The replacement issues redemption ids only as "RDM-" followed by a counter, so
            // "RDM-NONE" is never found; the test expects 404.
            var unknownRedemption =
                Run<ReturnPointsSearchResult>("ReturnPoints", "500200", "RDM-NONE", "10", "INV-1", "test order").status;
            Assert.Equal(Code(ErrorFields.ORDER_REQUIRED), unknownRedemption.StatusCode);
            Assert.Equal("POINTS_BANK_TRANSACTION_ID_IS_NOT_FOUND", unknownRedemption.DisplayMessage);
        }
    }
}
