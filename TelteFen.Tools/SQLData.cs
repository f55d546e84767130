/*
 * Runs SQL text on the caller's connection, either with no result or filling a new DataTable from
 * the batch's result set.
 */
using Microsoft.Data.SqlClient;
using System.Data;
using System.Text;

namespace TelteFen.Tools
{
    public static class SQLData
    {
        //[run a command - no timeout, a RESTORE can take hours]
        public static void SQLExecute(SqlConnection SQLConn, string strSQL)
        {
            using (SqlCommand command = new SqlCommand(strSQL, SQLConn))
            {
                command.CommandTimeout = 0;
                command.ExecuteNonQuery();
            }
        }

        //[rows of the batch's result set]
        public static DataTable GetDataTable(SqlConnection SQLConn, StringBuilder sbSQL)
        {
            DataTable dtbl = new DataTable();
            using (SqlCommand command = new SqlCommand(sbSQL.ToString(), SQLConn))
            using (SqlDataAdapter adapter = new SqlDataAdapter(command))
            {
                command.CommandTimeout = 0;
                // Fill opens the connection itself when it is closed and closes it again
                // afterwards, whereas ExecuteNonQuery above needs it already open.
                adapter.Fill(dtbl);
            }
            return dtbl;
        }
    }
}
