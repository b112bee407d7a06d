using System;
using MarsFramework.Entities;
using Obvifen.MMS.Entities.Performance;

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
    }
}
