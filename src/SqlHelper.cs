/*
 * Queries a SQL Server product database over ODBC, opening a new connection for each call on port
 * 1433 with a five-second connection timeout.
 */
using System.Data;
using System.Data.Odbc;

public class SqlHelper
{
    private string connectionString;

    public SqlHelper(string server)
    {
        connectionString = $"Driver={{SQL Server}};Server={server},1433;Database=MS2011;Uid=sa;Pwd=YOUR_DB_PASSWORD;Connection Timeout=5;";
    }
    /// <summary>
    /// Any failure to open, including a bad server name or a timeout, returns false instead of
    /// throwing.
    /// </summary>
    public bool TestConnection()
    {
        try
        {
            using (OdbcConnection conn = new OdbcConnection(connectionString))
            {
                conn.Open();
                return true;
            }
        }
        catch { return false; }
    }
    public DataTable GetProductByBarcode(string barcode)
    {
        using (OdbcConnection conn = new OdbcConnection(connectionString))
        {
            conn.Open();
            string sql = @"
                SELECT g.*, u.UName
                FROM MS_GOODLIST g
                LEFT JOIN MS_UNITLIST u ON g.GUnit = u.UNumCode
                WHERE g.GBarcode = ?
            ";
            using (OdbcCommand cmd = new OdbcCommand(sql, conn))
            {
                // ODBC binds parameters by position to the ? marker, so the name given here plays
                // no part in matching.
                cmd.Parameters.AddWithValue("@barcode", barcode);
                OdbcDataAdapter adapter = new OdbcDataAdapter(cmd);
                DataTable dt = new DataTable();
                // Returns all matching rows; the LEFT JOIN keeps products that have no unit row,
                // leaving UName as DBNull.
                adapter.Fill(dt);
                return dt;
            }
        }
    }
}
