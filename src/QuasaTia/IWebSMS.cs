/*
 * Declares an SMS gateway abstraction in which Send and Receive report results through callback
 * delegates, while the balance check returns through out parameters.
 */
using System.Collections.Generic;

namespace QuasaTia
{
    delegate void ProcessResponse(string errorCode, string response);

    delegate void ProcessReplies(string responseCode, string response, IList<Message_Reply> replyList);

    interface IWebSMS
    {
        void Send(Recipient recipient, string message, string replyPath, string replyType, ProcessResponse processResponse);

        void Receive(ProcessReplies processReplies);

        void CheckSMSBalance(out double balance, out string errorCode, out string errorMessage);
    }
}
