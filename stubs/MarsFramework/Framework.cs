// Stand-in for the points-bank platform's framework (MarsFramework.*): the plain pieces that the
// plug-in calls, so that it builds and runs without the platform. Log lines go to standard error.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using MarsFramework.Entities;
using Obvifen.MMS.Entities.Performance;
using Obvifen.MMS.Entities.Performance.Interfaces;
using Obvifen.MMS.Entities.PointsBank;

namespace MarsFramework
{
    /// <summary>Status entries, each "code|detail|status message".</summary>
    public static class ErrorFields
    {
        public const string SUCCESS = "200|Request completed|Success";
        public const string INVALID_REQUEST = "400|The request is not valid|Invalid Request";
        public const string PARTICIPANT_ERROR = "401|The participant could not be identified|Participant Error";
        public const string PAYMENT_POINTS_ERROR = "402|The points could not be applied|Payment Points Error";
        public const string ORDER_REQUIRED = "404|The original transaction was not found|Order Required";
        public const string PROCESS_FAILURE =
            "500|{ExternalServiceCallName} call failed with {ErrorCode}: {ErrorDescription}|Process Failure";
        public const string NOT_IMPLEMENTED = "501|The operation is not implemented|Not Implemented";
        public const string SUBSYTEM_EXCEPTION = "502|The points service failed|Subsystem Exception";
        public const string TIMEOUT = "504|The points service did not answer in time|Timeout";
        public const string UNKNOWN_ERROR = "520|Unknown error|Unknown Error";
    }
}

namespace MarsFramework.Entities
{
    public class ApplicationData
    {
    }

    public class ImplementationDataObject
    {
        public object MethodData { get; set; }
        public ApplicationData appData { get; set; }
        public IEvent iEvent { get; set; }
    }
}

namespace MarsFramework.Interfaces
{
    public interface IPointsBankImpl
    {
        AccountInfoSearchResult AccountInfo(ImplementationDataObject data);
        CancelPointsSearchResult CancelPoints(ImplementationDataObject data);
        DemographicsSearchResult Demographics(ImplementationDataObject data);
        PointBalanceSearchResult PointBalance(ImplementationDataObject data);
        RedeemPointsSearchResult RedeemPoints(ImplementationDataObject data);
        ReturnPointsSearchResult ReturnPoints(ImplementationDataObject data);
        ReversePointsSearchResult ReversePoints(ImplementationDataObject data);
        TransactionSearchResult TransactionHistory(ImplementationDataObject data);
        ServiceStausSearchResult ServiceStatusCheck(ImplementationDataObject data);
        HoldPointsSearchResult HoldPoints(ImplementationDataObject data);
        IssuePointsSearchResult IssuePoints(ImplementationDataObject data);
        AccountBalancesSearchResult AccountBalances(ImplementationDataObject data);
        TransactionExtendedSearchResult TransactionHistoryExtended(ImplementationDataObject data);
    }
}

namespace MarsFramework.Cryptography
{
    public static class AESEncryptionDecryption
    {
        // The stand-in's own AES-256 key and IV, in hex as openssl's -K and -iv take them.
        private const string KeyHex = "d58181a295217f57181de4d12a84a43fb6bd319b6fd7cd9c458f1eb56ae34bff";
        private const string IvHex = "59393ffaf94298155b288fd3b9a195f7";

        public static string DecryptStringFromBytes_Aes(byte[] cipherText)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.Key = FromHex(KeyHex);
                aes.IV = FromHex(IvHex);
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(cipherText, 0, cipherText.Length));
                }
            }
        }

        private static byte[] FromHex(string hex)
        {
            return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
        }
    }
}

namespace MarsFramework.Helpers
{
    public static class EventServiceHelper
    {
        private static readonly List<string> serviceCodes = new List<string>();
        private static readonly JavaScriptSerializer serializer = new JavaScriptSerializer();

        public static int GetServiceIdFromServiceCode(string serviceCode)
        {
            lock (serviceCodes)
            {
                if (!serviceCodes.Contains(serviceCode))
                {
                    serviceCodes.Add(serviceCode);
                }
                return serviceCodes.IndexOf(serviceCode) + 1;
            }
        }

        public static void CreateEvent(MMSEvent mmsEvent)
        {
            string serviceCode;
            lock (serviceCodes)
            {
                serviceCode = mmsEvent.ServiceID > 0 && mmsEvent.ServiceID <= serviceCodes.Count
                    ? serviceCodes[mmsEvent.ServiceID - 1]
                    : mmsEvent.ServiceID.ToString();
            }
            Console.Error.WriteLine("[event] {0} event={1} parent={2} transaction={3} client={4} mode={5}",
                serviceCode, mmsEvent.EventID, mmsEvent.ParentEvent?.EventID, mmsEvent.TransactionID,
                mmsEvent.ClientName, mmsEvent.Mode);
        }

        public static void MakeLogEntry(string message, IEvent iEvent, Exception exception, string source,
            Severity severity)
        {
            Write(message, iEvent, source, severity,
                exception.GetType().Name + ": " + exception.GetBaseException().Message);
        }

        public static void MakeLogEntry(string message, IEvent iEvent, string source, object data, Severity severity)
        {
            Write(message, iEvent, source, severity, data as string ?? serializer.Serialize(data));
        }

        private static void Write(string message, IEvent iEvent, string source, Severity severity, string data)
        {
            Console.Error.WriteLine("[log] {0} {1} event={2} transaction={3} mode={4} source={5} | {6}",
                severity, message, iEvent?.EventID, iEvent?.TransactionID, iEvent?.Mode, source, data);
        }
    }
}
