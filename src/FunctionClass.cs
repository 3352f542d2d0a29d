using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;

namespace ValroVia
{
    /// <summary>
    /// Conversions and SQL Server access for Service1, over the connection string named
    /// ConnectionString.
    /// </summary>
    public class FunctionClass
    {
        string sConnectionString = ConfigurationManager.ConnectionStrings["ConnectionString"].ConnectionString;

        /// <summary>
        /// A text that is no integer gives 0.
        /// </summary>
        public int StringToInt(string str)
        {
            int value;
            int.TryParse(str, out value);
            return value;
        }

        /// <summary>
        /// "1" and "true" in any case give true; anything else gives false.
        /// </summary>
        public bool StringToBoolean(string str)
        {
            return str == "1" || string.Equals(str, "true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Fills a table from the query. CallAPI calls this outside its try, so a failed query
        /// gives an empty table instead of throwing.
        /// </summary>
        public DataTable GetData(string query)
        {
            DataTable dt = new DataTable();
            try
            {
                using (SqlDataAdapter da = new SqlDataAdapter(query, sConnectionString))
                    da.Fill(dt);
            }
            catch (Exception)
            {
            }
            return dt;
        }

        /// <summary>
        /// Asks SQL Server whether a table of that name exists.
        /// </summary>
        public bool IsTableExist(string tableName)
        {
            using (SqlConnection con = new SqlConnection(sConnectionString))
            {
                con.Open();
                SqlCommand COM = new SqlCommand("SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME=@TableName", con);
                COM.Parameters.AddWithValue("@TableName", tableName);
                return Convert.ToInt32(COM.ExecuteScalar()) > 0;
            }
        }

        /// <summary>
        /// A new table with dt's columns and the rows that the filter expression selects.
        /// </summary>
        public DataTable FilterRecords(DataTable dt, string filter)
        {
            DataTable dtFiltered = dt.Clone();
            foreach (DataRow row in dt.Select(filter)) dtFiltered.ImportRow(row);
            return dtFiltered;
        }
    }
}
