/*
 * Application exception carrying a string error code beside its message; OnStart writes both Code
 * and Message when start-up fails.
 */
using System;

namespace Renmera.Exceptions
{
    public class OfficeHIException : ApplicationException
    {
        private string code = "";
        public string Code { get { return code; } }

        public OfficeHIException(string code, string message)
            : base(message)
        {
            this.code = code;
        }
    }
}
