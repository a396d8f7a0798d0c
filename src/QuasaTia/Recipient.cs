namespace QuasaTia
{
    /// <summary>
    /// One patient's copy of a message (a Message_Patients row) and the outcome of sending it.
    /// </summary>
    public class Recipient
    {
        /// <summary>
        /// Message_Patients.Response holds at most this many characters.
        /// </summary>
        const int MaxResponseLength = 255;

        public int Message_Patient_ID { get; set; }
        public int Patient_ID { get; set; }
        public string Mobile_Number { get; set; }
        public string Reference { get; set; }
        public Messaging_Status Status { get; set; }
        public string Response { get; set; }
        public int? Appointment_ID { get; set; }
        public int? Recall_ID { get; set; }
        public ResponseStatus ResponseStatus { get; set; }
        public ActionStatus ActionStatusCode { get; set; }

        /// <summary>
        /// The response as stored, cut to the column size.
        /// </summary>
        public string GetFormattedResponse()
        {
            if (Response != null && Response.Length > MaxResponseLength)
                return Response.Substring(0, MaxResponseLength);
            return Response;
        }

        /// <summary>
        /// "code: text"; just the code when the text is empty or repeats it, just the text when
        /// there is no code.
        /// </summary>
        public static string GetFormattedResponse(string code, string text)
        {
            if (string.IsNullOrEmpty(code))
                return text ?? "";
            if (string.IsNullOrEmpty(text) || text == code)
                return code;
            return code + ": " + text;
        }

        /// <summary>
        /// Code "0" is success; any other code is a retry, or an error needing action on the last
        /// attempt.
        /// </summary>
        public void UpdateRecipientAfterSendAttempt(string code, string text, bool isLastAttempt)
        {
            Response = GetFormattedResponse(code, text);
            if (code == "0")
            {
                Status = Messaging_Status.Success;
            }
            else
            {
                Status = isLastAttempt ? Messaging_Status.Error : Messaging_Status.Retrying;
                if (isLastAttempt)
                    ActionStatusCode = ActionStatus.ActionRequired;
            }
        }
    }
}
