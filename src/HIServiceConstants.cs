/*
 * Shared values for HI service calls. The search code stamps the platform, product, version and
 * vendor fields into the product header of each request, and uses the user qualifier to tag the
 * agent id. The remaining strings are identifier qualifier URIs and IHI search error codes.
 */
namespace PelraLin
{
	public class HIServiceConstants
	{
		public const string Platform = "Windows";
		public const string VendorQualifier = "http://ns.electronichealth.net.au/id/hi/vendorid/1.0";
		public const string VendorId = "YOUR_VENDOR_ID";
		public const string ProductName = "RenmeraHIService";
        public const string ProductVersion = "V25";
		public const string UserQualifier = "http://www.renmera.com.au/id/hiclientname/userid/1.0";
		public const string HiHpii = "http://ns.electronichealth.net.au/id/hi/hpii/1.0/";
		public const string HiHpio = "http://ns.electronichealth.net.au/id/hi/hpio/1.0/";
		public const string HiIhi = "http://ns.electronichealth.net.au/id/hi/ihi/1.0/";
		public const string Hiomr = "http://ns.electronichealth.net.au/id/hi/omr/1.0/";
		public const string Hipo = "http://ns.electronichealth.net.au/id/hi/po/1.0/";

		/// <summary>
		/// The IHI search error codes are strings, so their leading zeros survive when they are
		/// compared as text.
		/// </summary>
		public const string IHISearchResolvedErrorCode = "01612";
		public const string IHISearchNoMatchErrorCode = "01439";
		public const string IHISearchIHIRetiredErrorCode = "01614";
		public const string IHISearchIHIExpiredErrorCode = "01613";
		public const string IHISearchIHIValidationErrorCode = "01615";
	}
}
