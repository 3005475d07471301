using System;
using System.Configuration;
using Mono.Data.Sqlite;

namespace RALLAZO
{
    /// <summary>
    /// The computers table in the SQLite database named by the connection string "ArpClient".
    /// Every call opens and closes its own connection, so the UI thread, the receive thread and
    /// the 5 second sweep can call it at the same time.
    /// </summary>
    public class DataControl
    {
        #region 数据库
        public static SqliteConnection OpenConnection()
        {
            SqliteConnection conn = new SqliteConnection(ConfigurationManager.ConnectionStrings["ArpClient"].ConnectionString);
            conn.Open();
            return conn;
        }

        private static void Execute(string sql, params object[] values)
        {
            using (SqliteConnection conn = OpenConnection())
            using (SqliteCommand cmd = new SqliteCommand(sql, conn))
            {
                for (int i = 0; i < values.Length; i++)
                {
                    cmd.Parameters.AddWithValue("@p" + i, values[i]);
                }
                cmd.ExecuteNonQuery();
            }
        }
        #endregion

        public DataControl()
        {
            Execute("CREATE TABLE IF NOT EXISTS Computers (ClientIP TEXT PRIMARY KEY, MAC TEXT, ComputerName TEXT, LastReport DATETIME NOT NULL, IsOld INTEGER NOT NULL DEFAULT 0)");
        }

        /// <summary>
        /// Adds the computer, or refreshes its MAC, name and last report time and makes it active again.
        /// </summary>
        public void SetOnline(string clientIP, string mac, string computerName)
        {
            Execute("INSERT OR REPLACE INTO Computers (ClientIP, MAC, ComputerName, LastReport, IsOld) VALUES (@p0, @p1, @p2, @p3, 0)",
                clientIP, mac, computerName, DateTime.Now);
        }

        /// <summary>
        /// Marks every computer whose last report is more than expireSeconds old as old.
        /// </summary>
        public void SetOldComputers(int expireSeconds)
        {
            Execute("UPDATE Computers SET IsOld = 1 WHERE LastReport < @p0", DateTime.Now.AddSeconds(-expireSeconds));
        }

        /// <summary>
        /// 计算机的详细信息, or "" for an unknown IP.
        /// </summary>
        public string GetComputerInfo(string clientIP)
        {
            using (SqliteConnection conn = OpenConnection())
            using (SqliteCommand cmd = new SqliteCommand("SELECT ClientIP, MAC, ComputerName, LastReport FROM Computers WHERE ClientIP = @p0", conn))
            {
                cmd.Parameters.AddWithValue("@p0", clientIP);
                using (SqliteDataReader reader = cmd.ExecuteReader())
                {
                    if (!reader.Read())
                    {
                        return "";
                    }
                    return "IP地址: " + reader.GetString(0) + "\r\n"
                        + "MAC地址: " + reader.GetString(1) + "\r\n"
                        + "计算机名: " + reader.GetString(2) + "\r\n"
                        + "最后报告: " + reader.GetDateTime(3).ToString("yyyy-MM-dd HH:mm:ss");
                }
            }
        }
    }
}
