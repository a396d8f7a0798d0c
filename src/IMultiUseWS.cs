/*
 * Declares the WCF service contract for a multi-purpose messaging service whose operations take
 * and return strings, covering a liveness check, email, SMS sending and SMS balance queries.
 */
using System.ServiceModel;

namespace PelraLin
{
    /// <summary>
    /// Service contract interface definition
    /// </summary>
    [ServiceContract(Namespace = "http://www.vendor.example/MultiUseWS")]
    interface IMultiUseWS
    {
        [OperationContract]
        string AreYouThere();

        [OperationContract]
        string SendEmail(string requestxml);

        [OperationContract]
        string SendSMS(string requestXml, bool isImmediate = false);

        [OperationContract]
        string CheckSMSBalance(string requestxml);

        string AddSMSCredit();
    }
}
