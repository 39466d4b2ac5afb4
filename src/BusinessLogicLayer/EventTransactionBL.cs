/*
 * Reads pending SMS transactions from PostgreSQL, each joined with its gateway settings and an
 * optional alert tray, and writes outcomes back to the transaction and tray rows. Each call opens
 * and disposes its own connection from the "SMSScheduler" connection string, so calls share no
 * state besides configuration. A caller reads the pending rows once as a DataSet, then reports
 * each row's result through UpdateTransaction and UpdateAlertTray.
 */
using Npgsql;
using System.Configuration;
using System.Data;

namespace BusinessLogicLayer
{
    public class EventTransactionBL
    {
        /// <summary>
        /// Looked up on every access, so each connection sees the current configuration; a missing
        /// "SMSScheduler" entry fails here when its ConnectionString is read.
        /// </summary>
        private static string ConnectionString
        {
            get { return ConfigurationManager.ConnectionStrings["SMSScheduler"].ConnectionString; }
        }

        public DataSet GetPendingSMS()
        {
            // Quoted aliases keep mixed-case column names in the DataTable, because PostgreSQL
            // folds unquoted names to lower case. The inner join drops transactions without a
            // matching gateway. The left join keeps rows without a tray: their Schedule_Date is
            // null and COALESCE turns their TrayId into 0. Only status 0 rows are read, oldest id
            // first.
            string sql = "SELECT t.Transaction_Id AS \"Transaction_Id\", COALESCE(t.TrayId, 0) AS \"TrayId\", a.Schedule_Date AS \"Schedule_Date\","
                + " t.Creation_Date AS \"Creation_Date\", t.Alert_To AS \"Alert_To\", t.Message AS \"Message\", t.GUID AS \"GUID\","
                + " t.SMSTemplate_Id AS \"SMSTemplate_Id\", g.URL AS \"URL\", g.User_Name AS \"User_Name\", g.Password AS \"Password\","
                + " g.Remark AS \"Remark\", g.Parameters AS \"Parameters\""
                + " FROM EventTransaction t JOIN SMSGateway g ON g.Gateway_Id = t.Gateway_Id"
                + " LEFT JOIN AlertTray a ON a.TrayId = t.TrayId"
                + " WHERE t.Status = 0 ORDER BY t.Transaction_Id";
            DataSet ds = new DataSet();
            using (NpgsqlConnection con = new NpgsqlConnection(ConnectionString))
            using (NpgsqlDataAdapter da = new NpgsqlDataAdapter(sql, con))
            {
                // Fill opens the closed connection itself and closes it again after reading.
                da.Fill(ds);
            }
            return ds;
        }

        /// <summary>
        /// Writes all three tray columns together; a TrayId that matches no row changes nothing and
        /// raises no error.
        /// </summary>
        public void UpdateAlertTray(int TrayId, int IsStarted, int Status, string Remark)
        {
            Execute("UPDATE AlertTray SET IsStarted = @IsStarted, Status = @Status, Remark = @Remark WHERE TrayId = @TrayId",
                new NpgsqlParameter("TrayId", TrayId), new NpgsqlParameter("IsStarted", IsStarted), new NpgsqlParameter("Status", Status), new NpgsqlParameter("Remark", Remark));
        }

        public void UpdateTransaction(int Transaction_Id, int Status, string Remark)
        {
            Execute("UPDATE EventTransaction SET Status = @Status, Remark = @Remark WHERE Transaction_Id = @Transaction_Id",
                new NpgsqlParameter("Transaction_Id", Transaction_Id), new NpgsqlParameter("Status", Status), new NpgsqlParameter("Remark", Remark));
        }

        /// <summary>
        /// Parameters bind by name to the @ placeholders; each statement runs alone on its own
        /// connection, with no transaction spanning several updates.
        /// </summary>
        private static void Execute(string sql, params NpgsqlParameter[] parameters)
        {
            using (NpgsqlConnection con = new NpgsqlConnection(ConnectionString))
            using (NpgsqlCommand cmd = new NpgsqlCommand(sql, con))
            {
                cmd.Parameters.AddRange(parameters);
                con.Open();
                cmd.ExecuteNonQuery();
            }
        }
    }
}
