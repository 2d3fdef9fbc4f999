/*
 * This is a reflection-driven SQLite store. Table names come from typeof(T).Name, and values are
 * passed only through @-named parameters. Update turns T's public properties into one INSERT OR
 * REPLACE. Query runs SELECT * FROM the table plus an optional caller-given WHERE clause and
 * copies columns into properties by name. Every call goes through CreateCommand, which opens a new
 * connection that is disposed when the call ends, so no connection is shared between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Data.Sqlite;
using Torritix.Services.PHome.Objects.Persistable;

namespace Torritix.Services.Ph.Ome.Persistence
{
    /// <summary>
    /// Stores the persistable objects in the SQLite file PHome.db in the program's base directory,
    /// one table per class named like it. The schema runs on first use.
    /// </summary>
    public class PersistenceManager
    {
        // Singleton implementation
        private static object ourInstanceLockObject = new object();
        private static PersistenceManager ourInstance = null;

        private string myConnectionString;

        private PersistenceManager()
        {
            // Built from AppContext.BaseDirectory, so the database sits beside the program
            // whatever the current directory is.
            myConnectionString = new SqliteConnectionStringBuilder { DataSource = Path.Combine(AppContext.BaseDirectory, "PHome.db") }.ToString();

            // GetManifestResourceStream returns null when no resource has this exact name, and the
            // StreamReader constructor then throws ArgumentNullException, so a missing schema
            // fails the first GetInstance call.
            using (StreamReader reader = new StreamReader(typeof(PersistenceManager).Assembly.GetManifestResourceStream("Schema.sql")))
            {
                // The whole script is one command text; Microsoft.Data.Sqlite runs each statement
                // in it in turn.
                Execute(reader.ReadToEnd(), null);
            }
        }

        public static PersistenceManager GetInstance()
        {
            if (ourInstance == null)
            {
                lock (ourInstanceLockObject)
                {
                    if (ourInstance == null)
                    {
                        // The constructor runs inside the lock, so the schema script runs only
                        // once even when two threads call GetInstance at the same time.
                        ourInstance = new PersistenceManager();
                    }
                }
            }
            return ourInstance;
        }

        // all rows of the table named like T
        public List<T> Get<T>() where T : new()
        {
            // An empty condition gives plain SELECT * FROM with the table name, so every row comes
            // back.
            return Query<T>("", null);
        }

        // insert the row, or replace the one with the same key
        public void Update<T>(T row)
        {
            // Both lists below come from this one array, so the column names and the parameter
            // names stay in the same order.
            PropertyInfo[] properties = typeof(T).GetProperties();
            // Example: ShippingAddressDetails gives INSERT OR REPLACE INTO ShippingAddressDetails
            // (GroupId, Address1, ..., Country) VALUES (@GroupId, @Address1, ..., @Country).
            string sql = "INSERT OR REPLACE INTO " + typeof(T).Name + " (" + string.Join(", ", properties.Select(p => p.Name)) +
                         ") VALUES (" + string.Join(", ", properties.Select(p => "@" + p.Name)) + ")";
            // A property that is null here reaches CreateCommand as null and is sent as SQL NULL.
            Execute(sql, properties.ToDictionary(p => "@" + p.Name, p => p.GetValue(row)));
        }

        // delete all rows of the table
        public void Truncate(string table)
        {
            // SQLite does not accept a table name as a parameter, so the name is placed into the
            // SQL text as given.
            Execute("DELETE FROM " + table, null);
        }

        public ContactInformation GetDefaultContact(UserType userType, long groupId)
        {
            // The condition starts with a space because it is appended straight after the table
            // name; FirstOrDefault gives null when no row matches.
            return Query<ContactInformation>(" WHERE UserType = @UserType AND GroupId = @GroupId",
                new Dictionary<string, object> { { "@UserType", userType }, { "@GroupId", groupId } }).FirstOrDefault();
        }

        public ShippingAddressDetails GetDefaultAddress(long groupId)
        {
            // Null when the group has no address row; with several matching rows, the first one
            // read is returned.
            return Query<ShippingAddressDetails>(" WHERE GroupId = @GroupId", new Dictionary<string, object> { { "@GroupId", groupId } }).FirstOrDefault();
        }

        public GroupInformation GetGroupForServiceTag(string serviceTag)
        {
            // Null when the tag belongs to no group.
            return Query<GroupInformation>(" WHERE ServiceTag = @ServiceTag", new Dictionary<string, object> { { "@ServiceTag", serviceTag } }).FirstOrDefault();
        }

        // read the rows of T's table that match the condition, columns to properties by name
        private List<T> Query<T>(string condition, Dictionary<string, object> parameters) where T : new()
        {
            List<T> rows = new List<T>();
            using (SqliteConnection connection = new SqliteConnection(myConnectionString))
            using (SqliteCommand command = CreateCommand(connection, "SELECT * FROM " + typeof(T).Name + condition, parameters))
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    T row = new T();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        // GetProperty matches names case-sensitively, so a column whose name
                        // differs in case or has no property is skipped; a NULL column leaves the
                        // property at its default.
                        PropertyInfo property = typeof(T).GetProperty(reader.GetName(i));
                        if (property == null || reader.IsDBNull(i))
                        {
                            continue;
                        }
                        Type type = property.PropertyType;
                        // Enums are read as Int64 and turned into the member with that number,
                        // DateTime goes through GetDateTime, and other types through
                        // Convert.ChangeType; for example, an INTEGER value 1 read as a long
                        // becomes true for a bool property.
                        object value = type.IsEnum ? Enum.ToObject(type, reader.GetInt64(i))
                                     : type == typeof(DateTime) ? reader.GetDateTime(i)
                                     : Convert.ChangeType(reader.GetValue(i), type);
                        property.SetValue(row, value);
                    }
                    rows.Add(row);
                }
            }
            return rows;
        }

        private void Execute(string sql, Dictionary<string, object> parameters)
        {
            using (SqliteConnection connection = new SqliteConnection(myConnectionString))
            using (SqliteCommand command = CreateCommand(connection, sql, parameters))
            {
                command.ExecuteNonQuery();
            }
        }

        private SqliteCommand CreateCommand(SqliteConnection connection, string sql, Dictionary<string, object> parameters)
        {
            // The connection is opened here, so callers receive a ready command, and disposing the
            // connection closes it.
            connection.Open();
            SqliteCommand command = connection.CreateCommand();
            command.CommandText = sql;
            if (parameters != null)
            {
                foreach (KeyValuePair<string, object> parameter in parameters)
                {
                    // A null value is replaced by DBNull.Value so that it is bound as SQL NULL.
                    command.Parameters.AddWithValue(parameter.Key, parameter.Value ?? DBNull.Value);
                }
            }
            return command;
        }
    }
}
