using System;
using System.Data.Common;

namespace Renmera.Common
{
    /// <summary>
    /// Database command helpers.
    /// </summary>
    public static class DbUtils
    {
        /// <summary>
        /// Adds the value for the SQL placeholder @name: an enum goes in as its int value, null
        /// as DBNull.
        /// </summary>
        public static void AddParameter<T>(DbCommand cmd, string name, T value)
        {
            object data = value;
            if (data == null)
                data = DBNull.Value;
            else if (data is Enum)
                data = Convert.ToInt32(data);

            DbParameter parameter = cmd.CreateParameter();
            parameter.ParameterName = "@" + name;
            parameter.Value = data;
            cmd.Parameters.Add(parameter);
        }
    }
}
