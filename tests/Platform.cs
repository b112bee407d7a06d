using System;
using System.Collections.ObjectModel;
using MarsFramework.Entities;
using Obvifen.MMS.Entities.Core;
using Obvifen.MMS.Entities.Participant;
using Obvifen.MMS.Entities.Performance;
using Obvifen.MMS.Entities.PointsBank;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObnoNia.Tests
{
    /// <summary>Does the platform's part: the data object that it hands to every operation.</summary>
    static class Platform
    {
        public static ImplementationDataObject Data(object methodData)
        {
            return new ImplementationDataObject
            {
                MethodData = methodData,
                appData = new ApplicationData(),
                iEvent = new MMSEvent
                {
                    ClientName = "Tests", EventID = Guid.NewGuid(), TransactionID = Guid.NewGuid(), Mode = Mode.Initiated
                }
            };
        }

        public static int Code(string errorFieldsEntry)
        {
            return int.Parse(errorFieldsEntry.Split('|')[0]);
        }

        public static ParticipantIdentity Identity(string accountIdentifier)
        {
            return new ParticipantIdentity { accountIdentifier = accountIdentifier };
        }

        public static RedeemPointsSearchOptions Redeem(string accountIdentifier, decimal points)
        {
            return new RedeemPointsSearchOptions
            {
                participantIdentity = Identity(accountIdentifier),
                redemptionDetails = new RedemptionDetails { redemptionInformation = Information(null, points) }
            };
        }

        public static CancelPointsSearchOptions Cancel(string participantIdentifier, string reference, decimal points)
        {
            return new CancelPointsSearchOptions
            {
                participantIdentity = ByParticipantIdentifier(participantIdentifier),
                cancelDetails = new CancelDetails { cancelInformation = Information(reference, points) }
            };
        }

        public static ReturnPointsSearchOptions Return(string participantIdentifier, string reference, decimal points)
        {
            return new ReturnPointsSearchOptions
            {
                participantIdentity = ByParticipantIdentifier(participantIdentifier),
                returnDetails = new ReturnDetails { returnInformation = Information(reference, points) }
            };
        }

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

        private static TransactionInformation Information(string reference, decimal points)
        {
            return new TransactionInformation
            {
                originalTransactionReferenceCode = reference, invoiceId = "INV-1", pointAmount = points,
                pointDescription = "test order"
            };
        }
    }
}
