using System;
using System.Data.Common;
using System.Globalization;

namespace Renmera.Office.Data
{
    /// <summary>
    /// Conversions shared by the REST data classes: request dates, nullable columns, new ids.
    /// </summary>
    internal static class RestValues
    {
        /// <summary>
        /// A request date-time (RequestFriendlyDateTimeFormat) or date (RequestFriendlyDateFormat);
        /// null for an empty text, FormatException for any other.
        /// </summary>
        public static DateTime? ParseDateTime(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }
            return DateTime.ParseExact(text.Trim(), new[] { OfficeDBConnection.RequestFriendlyDateTimeFormat, OfficeDBConnection.RequestFriendlyDateFormat },
                CultureInfo.InvariantCulture, DateTimeStyles.None);
        }

        public static string FormatDateTime(DbDataReader dr, int i)
        {
            return dr.IsDBNull(i) ? null : dr.GetDateTime(i).ToString(OfficeDBConnection.RequestFriendlyDateTimeFormat, CultureInfo.InvariantCulture);
        }

        public static string FormatDate(DbDataReader dr, int i)
        {
            return dr.IsDBNull(i) ? null : dr.GetDateTime(i).ToString(OfficeDBConnection.RequestFriendlyDateFormat, CultureInfo.InvariantCulture);
        }

        public static string Text(DbDataReader dr, int i)
        {
            return dr.IsDBNull(i) ? null : dr.GetString(i).Trim();
        }

        public static int? Number(DbDataReader dr, int i)
        {
            return dr.IsDBNull(i) ? (int?)null : dr.GetInt32(i);
        }

        /// <summary>
        /// The next value of a generator (a name from the code, never from a request).
        /// </summary>
        public static int NextId(DbConnection conn, DbTransaction trans, string generator)
        {
            using (DbCommand cmd = OfficeDBConnection.getPatientsCommand("select gen_id(" + generator + ", 1) from rdb$database", conn))
            {
                cmd.Transaction = trans;
                return Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
            }
        }
    }
}
