/*
 * Wraps a single SQL Server connection that is opened in the constructor and tracked by a success
 * flag. The connection string is built once from host, user, password and database and kept, so
 * the reader method can reopen a connection that has since closed. Both query methods refuse to
 * run with an ArgumentException while the flag is false; the reader method returns null instead of
 * throwing when the query itself fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;
using System.Reflection;

namespace MSBPM
{
    class MSSQLAccess
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        SqlConnection conn = null;
        String connFormat = "server={0}; user id={1}; password={2}; database={3}";
        String connStr = "";
        /// <summary>
        /// Set only by Init: true after a successful Open, false after a SqlException; other
        /// exception types escape Init and leave it unchanged.
        /// </summary>
        bool ok = false;

        /**
          * return the connection format
          * @return string the format used for connecting to the database
          */
        public string ConnFormat
        {
            get
            {
                return connFormat;
            }
        }

        public MSSQLAccess(String host, String user, String pass, String db)
        {
            Init(host, user, pass, db);
        }

        public bool isConnected()
        {
            return ok;
        }

        /// <summary>
        /// Does not check for a closed connection or reopen it, unlike the reader method.
        /// </summary>
        public void executeStoredProcedure(String name, List<SqlParameter> spParams)
        {
            if (!ok)
                throw new ArgumentException("Tried to execute SQL without connection");

            SqlCommand cmd = new SqlCommand(name, conn);
            cmd.CommandType = System.Data.CommandType.StoredProcedure;
            cmd.Parameters.AddRange(spParams.ToArray());

            cmd.ExecuteNonQuery();
        }

        public SqlDataReader executeMSSQLReader(String sql)
        {
            if (!ok)
                throw new ArgumentException("Tried to execute SQL without connection");

            if (conn.State == System.Data.ConnectionState.Closed)
            {
                log.Warn("Connection has failed, reconnecting...");
                // Reopens with the saved string when the connection has closed. If that also
                // fails, ok becomes false and this call stops as it does without a connection.
                Init(connStr);
                if (!ok)
                    throw new ArgumentException("Tried to execute SQL without connection");
            }

            SqlCommand cmd = new SqlCommand(sql, conn);
            // CommandTimeout is in seconds, so a query may run for up to one hour.
            cmd.CommandTimeout = 3600;
            try
            {
                return cmd.ExecuteReader();
            }
            catch (SqlException e)
            {
                log.Error("Error in the query: " + e.Message);
                return null;
            }
        }

        private void Init(String host, String user, String pass, String db)
        {
            connStr = String.Format(connFormat, host, user, pass, db);
            Init(connStr);
        }

        private void Init(String connStr)
        {
            try
            {
                // Closes the previous connection before replacing it, so a reconnect does not
                // leave the old one open.
                if (conn != null) conn.Close();
                conn = new SqlConnection(connStr);
                conn.Open();
                ok = true;
            }
            catch (SqlException e)
            {
                log.Error("Connecting to database failed!", e);
                ok = false;
            }
        }
    }
}
