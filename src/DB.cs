/*
 * Wraps one MySQL connection built from host, port, user, password and database name, and runs one
 * SQL statement at a time with optional named parameters. Each query call opens the connection,
 * reads every row into a list of string lists, and closes it again. On any exception, or when the
 * parameter arrays differ in length, it returns null and stores a message that getLastError
 * returns afterwards.
 */
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;

namespace ws
{
    internal class DB
    {
        /// <summary>
        /// Opened at the start of each query call and closed before that call returns.
        /// </summary>
        private MySqlConnection connection;
        /// <summary>
        /// Set only on failure and never cleared, so after a later success it still describes the
        /// earlier failure.
        /// </summary>
        private string lastError;
        private string connectionString;

        public DB(string dataSource, string port, string user, string pass, string dbName)
        {
            connectionString = "datasource=" + dataSource + ";port=" + port + ";username=" + user + ";password=" + pass + ";database=" + dbName + ";";
            connection = new MySqlConnection(connectionString);
        }

        /// <summary>
        /// Returns one inner list per row, holding each column as a string in column order. A
        /// statement with no result rows, such as an UPDATE, gives an empty list, and a failure
        /// gives null. nameFields[i] is bound to dataFields[i].
        /// </summary>
        public List<List<string>> query(string query, string[] nameFields = null, string[] dataFields = null)
        {
            nameFields = (nameFields ?? new string[0]);
            dataFields = (dataFields ?? new string[0]);

            MySqlCommand mySqlCommand = new MySqlCommand(query, connection);
            MySqlDataReader msqlData;
            List<List<string>> result = new List<List<string>>();

            // Names and values are paired by index, so arrays of different lengths are rejected
            // before the statement runs.
            if (nameFields.Length == dataFields.Length)
            {
                for (int nameField = 0; nameField < nameFields.Count(); nameField++)
                {
                    mySqlCommand.Parameters.AddWithValue(nameFields[nameField], dataFields[nameField]);
                }
                mySqlCommand.CommandTimeout = 60;
                try
                {
                    connection.Open();

                    msqlData = mySqlCommand.ExecuteReader();

                    if (msqlData.HasRows)
                    {
                        while (msqlData.Read())
                        {
                            List<string> fillResultDataRow = new List<string>();
                            for (int indexField = 0; indexField < msqlData.FieldCount; indexField++)
                            {
                                // The row is filled in column order, so Insert at indexField
                                // always appends.
                                fillResultDataRow.Insert(indexField, msqlData.GetString(indexField));
                            }
                            result.Add(fillResultDataRow);
                        }
                    }
                    connection.Close();
                }
                catch (Exception e)
                {
                    // Closed here as well, so the next call can open the connection again.
                    connection.Close();
                    lastError = e.Message;
                    return null;
                }

                return result;
            }
            else
            {
                lastError = "Número Field diferente Número de Types \n" + query;
                return null;
            }
        }

        public string getLastError()
        {
            return lastError;
        }
    }
}
