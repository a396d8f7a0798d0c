/*
 * Field attribute pairing a numeric result code with an error-message format string, which
 * ResponseFactory reads.
 */
using System;

namespace PelraLin
{
    [AttributeUsage(AttributeTargets.Field)]
    public class ResponseCodeAttribute : Attribute
    {
        public int ResultCode { get; set; }
        public string ErrorMessage { get; set; }
    }
}
