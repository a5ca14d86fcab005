/*
 * Looks up user records and FTP connection details in the SQL Server database named by
 * GlobalSettings.Instance, using the ServerName and DatabaseName it holds. GetUsers runs a
 * parameterised query against a table picked from the automation version and maps each matching
 * row into a UserInfo. GetFtpPath reads every Configuration row and keeps only the FTP password
 * and host entries. Each call opens its own connection and closes it before returning, so no
 * connection is shared between calls.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Xml.Serialization;

namespace FilePreparation
{
    public class GALROVELDatabaseConnection
    {
        public class UserInfo
        {
            public long UserId { get; set; }
            public string UserName { get; set; }
            public string Password { get; set; }
        }

        public class FtpInfo
        {
            public Uri Host { get; set; }
            public string UserName { get; set; }
            public string Password { get; set; }
        }

        public static IList<UserInfo> GetUsers(string username, string password)
        {


            string tableName = string.Empty;

            // The table holding user rows depends on the automation version: V2 reads "Character"
            // and V3 reads "User". Any other value throws before a connection is opened.
            switch (GlobalSettings.Instance.AutomationVersion)
            {
                case AutomationVersion.V2:
                    tableName = "Character";
                    break;
                case AutomationVersion.V3:
                    tableName = "User";
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            var users = new List<UserInfo>();
            // Only the server and database names come from settings; the login is fixed in the
            // string.
            var connectionString = string.Format("Server={0};UID=radio-erp;PWD=YOUR_DB_PASSWORD;Database={1};",
                                                 GlobalSettings.Instance.ServerName,
                                                 GlobalSettings.Instance.DatabaseName);

            using ( var connection = new SqlConnection(connectionString))
                using (var command = connection.CreateCommand())
                {

                    // The table name is formatted into the SQL inside brackets, while the user
                    // name and password go in as parameters. A row matches only when both equal
                    // the given values.
                    command.CommandText = string.Format("select * from [{0}] where UserName = @name AND Password = @pass", tableName);
                    command.Parameters.Add(new SqlParameter("name", username));
                    command.Parameters.Add(new SqlParameter("pass", password));
                    connection.Open();
                    var sqlDataReader = command.ExecuteReader();
                    // When nothing matches, the loop is skipped and an empty list is returned,
                    // never null.
                    if (sqlDataReader.HasRows)
                    {
                        while (sqlDataReader.Read())
                        {
                            // The id column must be a 64-bit integer for GetInt64. A NULL UserName
                            // or Password makes GetString throw.
                            var user = new UserInfo
                                {
                                    UserId = sqlDataReader.GetInt64(sqlDataReader.GetOrdinal("id")),
                                    UserName = sqlDataReader.GetString(sqlDataReader.GetOrdinal("UserName")),
                                    Password = sqlDataReader.GetString(sqlDataReader.GetOrdinal("Password")),
                                };
                            users.Add(user);
                        }
                    }
                    connection.Close();
                }
            return users;
        }

        public static FtpInfo GetFtpPath()
        {
            // The FTP user name is always "ext"; only the password and host come from the
            // database.
            var ftpInfo = new FtpInfo{UserName = "ext"};

            var connectionString = string.Format("Server={0};UID=sa;PWD=YOUR_SA_PASSWORD;Database={1};",
                                                 GlobalSettings.Instance.ServerName,
                                                 GlobalSettings.Instance.DatabaseName);
            using (var connection = new SqlConnection(connectionString))
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "select * from Configuration";
                    connection.Open();
                    var sqlDataReader = command.ExecuteReader();
                    if (sqlDataReader.HasRows)
                    {
                        while (sqlDataReader.Read())
                        {
                            // Names are compared ignoring case, so "ftppass" also matches. If
                            // several rows share a name, the last one read wins.
                            if (sqlDataReader.GetString(sqlDataReader.GetOrdinal("name")).
                                Equals("FTPPass", StringComparison.OrdinalIgnoreCase))
                            {
                                ftpInfo.Password = sqlDataReader.GetString(sqlDataReader.GetOrdinal("textdata"));
                            }
                            else
                            {
                                Uri url;
                                if (sqlDataReader.GetString(sqlDataReader.GetOrdinal("name")).
                                    Equals("Host", StringComparison.OrdinalIgnoreCase) && Uri.TryCreate("ftp://" + sqlDataReader.GetString(sqlDataReader.GetOrdinal("textdata")), UriKind.Absolute, out url))
                                {
                                    ftpInfo.Host = url;
                                }
                            }
                        }
                    }
                    connection.Close();
                }
            // With no FTPPass or valid Host row, Password or Host stays null in the result.
            return ftpInfo;
        }
    }
}
