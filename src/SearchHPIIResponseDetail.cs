/*
 * Collects the results of one HPII search before it is written as XML. The string fields start
 * empty, so the Length and Equals checks in the search code never see null. TransactionId stays
 * null until a service call succeeds, and the audit calls check for that.
 */
using System;

using nehta.mcaR32.ProviderSearchHIProviderDirectoryForIndividual;

namespace PelraLin
{
	public class SearchHPIIResponseDetail
	{
        public DateTime RequestDate = DateTime.Now;
		public string ErrorCode = "";
		public string ErrorMessage = "";
		public string HIStatus = "";
		public IndividualProviderDirectoryEntryType[] IndividualList;
		public string HICode = "";
		public string HIHighestSeverity = "";
		public string HIServiceOperation = "";
		public string HIServiceVersion = "";
		public string HISeverity = "";
		public string HIReason = "";
		public string ResolvedHPII = "";
		public string TransactionId;
	}
}
