/*
 * Defines the status, category and lookup enums for SMS messaging and a structure holding one
 * inbound reply.
 */
using System;

namespace QuasaTia
{
    public enum Messaging_Status
    {
        Ready = 0,
        Error = 1,
        Success = 2,
        Received = 3,
        Retrying = 4
    };

    /// <summary>
    /// Values start at 11 and are kept as they stand.
    /// </summary>
    public enum LookupCategory
    {
        MessageStatus = 11,
        MessageCategory = 12,
        Resonpse_Status = 13,
        Action_Status = 14,
        Reminder_Type = 15
    }

    /// <summary>
    /// SMS Message Category
    /// </summary>
    public enum MessageCategory
    {
        Received = 1,
        Reply = 2,
        Direct = 3,
        Reminder = 4,
        Result = 5,
        Recall = 6,
        Bulk = 7
    }

    /// <summary>
    /// SMS Message User Response Status
    /// </summary>
    public enum ResponseStatus
    {
        None = 0,
        Confirmed = 1,
        Cancelled = 2
    }

    /// <summary>
    /// SMS Message Action Status
    /// </summary>
    public enum ActionStatus
    {
        NoActionRequired = 0,
        ActionRequired = 1
    }

    /// <summary>
    /// Instances are delivered in the reply list passed to the ProcessReplies callback.
    /// </summary>
    public struct Message_Reply
    {
        public string SMS_Sender;
        public string Mobile_Number;
        public string Message_Text;
        public DateTime Received_Datetime;
    }

    public enum SMS_Type
    {
        Send,
        Receive
    }
}
