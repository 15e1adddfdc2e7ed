using System.Data;

namespace VallaRix.Services
{
    /// <summary>
    /// Helpers for the catalog tables read with SELECT *.
    /// </summary>
    public static class SubsFuncsGeneric
    {
        /// <summary>
        /// Trims the blanks that fixed-width CHAR columns pad their text with, in every string cell.
        /// </summary>
        public static DataTable Trim_Datatable(DataTable dt)
        {
            foreach (DataColumn col in dt.Columns)
            {
                if (col.DataType != typeof(string))
                    continue;
                col.ReadOnly = false;
                foreach (DataRow row in dt.Rows)
                {
                    if (row[col] is string text)
                        row[col] = text.Trim();
                }
            }
            return dt;
        }

        /// <summary>
        /// Maps each key of the given column to its row. When a key repeats, the first row keeps it.
        /// </summary>
        public static Dictionary<string, DataRow> BuildIndex(DataTable dt, int column)
        {
            var index = new Dictionary<string, DataRow>();
            foreach (DataRow row in dt.Rows)
                index.TryAdd(Convert.ToString(row[column]) ?? "", row);
            return index;
        }
    }
}
