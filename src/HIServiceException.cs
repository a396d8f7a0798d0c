/*
 * An exception that carries the highest severity, code, severity and reason from an HI service
 * message. The search code fills the response detail first and then throws this, so the top-level
 * handler can catch it and return the response without changing it.
 */
using System;

namespace PelraLin
{
	public class HIServiceException: ApplicationException
	{
		private string highestSeverity = "";
		private string code = "";
		private string severity = "";
		private string reason = "";

		public HIServiceException(string highestSeverity, string code, string severity, string reason)
		{
			this.highestSeverity = highestSeverity;
			this.code = code;
			this.severity = severity;
			this.reason = reason;
		}

		public string HighestSeverity
		{
			get
			{
				return highestSeverity;
			}
		}

		public string Code
		{
			get
			{
				return code;
			}
		}

		public string Severity
		{
			get
			{
				return severity;
			}
		}

		public string Reason
		{
			get
			{
				return reason;
			}
		}
	}
}
