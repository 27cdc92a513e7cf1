/*
 * Builds and runs parameterized UPDATE and INSERT statements from a dictionary of column values,
 * on the connection the Context opens. The AddParameter extension gives each value a parameter
 * named after its column with an "@" prefix, and sends null as DBNull. Update splits the fields
 * into WHERE keys and SET columns. Insert builds column and value lists, replaces a TAN column's
 * value with a freshly requested TAN and can read back the new identity. Table and column names go
 * into the SQL text as given; only values travel as parameters. All name matching is
 * case-insensitive, but statements and parameters keep the spelling used in the dictionary.
 */
using Sagede.OfficeLine.Engine;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text;

namespace LordeTix.cyvaro.SageAPI
{
    public static class DBCommandHelper
    {
        public static DbParameter AddParameter(this DbCommand command, string parameterName, object value, bool isOutput = false)
        {
            var p = command.CreateParameter();
            if (!parameterName.StartsWith("@"))
            {
                parameterName = "@" + parameterName;
            }
            p.ParameterName = parameterName;
            p.Value = value ?? DBNull.Value;
            if (isOutput)
            {
                p.Direction = System.Data.ParameterDirection.Output;
            }
            command.Parameters.Add(p);
            return p;
        }
    }

    internal class DBHelper : ContextObject
    {
        public DBHelper(Context context) : base(context)
        {
        }

        /// <summary>
        /// Daten aktualisieren
        /// </summary>
        /// <param name="keyFields">Schlüsselfelder</param>
        /// <param name="updateFields">Aktualisierungsfelder</param>
        /// <param name="ignoreFields">Ignoriere Felder</param>
        /// <param name="fields">Feldwerte</param>
        public void Update(string tableName, List<string> keyFields, List<string> updateFields, List<string>? ignoreFields, Dictionary<string, object?> fields)
        {
            // Update runs one statement: keyFields become the WHERE clause joined with AND, and
            // the remaining fields, minus ignoreFields and limited to updateFields when given,
            // become the SET list.
            Context.OpenConnection();
            using (var command = Connection.CreateCommand())
            {
                HashSet<string> keys = new HashSet<string>();
                // Names are lowercased into sets so a dictionary key matches a field list entry
                // regardless of case.
                keyFields.ForEach(f => keys.Add(f.ToLower()));

                //Felder die nicht beachtet werden
                HashSet<string> ignoreKeys = new HashSet<string>();
                if (ignoreFields != null)
                {
                    ignoreFields.ForEach(f => ignoreKeys.Add(f.ToLower()));
                }
                //Felder die aktualisiert werden
                HashSet<string>? updateKeys = null;
                // A null or empty updateFields means every field that is neither a key nor ignored
                // is updated.
                if (updateFields != null && updateFields.Count > 0)
                {
                    updateKeys = new HashSet<string>();
                    updateFields.ForEach(f => updateKeys.Add(f.ToLower()));
                }

                StringBuilder sbValues = new StringBuilder();
                StringBuilder sbKeys = new StringBuilder();

                foreach (var field in fields)
                {
                    string fkey = field.Key.ToLower();
                    bool parameterAdd = false;
                    // A key field always goes into WHERE and never into SET, even when it is also
                    // listed in updateFields; ignoreFields does not affect keys.
                    if (keys.Contains(fkey))
                    {
                        if (sbKeys.Length > 0)
                        {
                            sbKeys.Append(" AND ");
                        }

                        // Example: fields {BelID=5, Menge=2} with key BelID yields "UPDATE T SET
                        // Menge=@Menge WHERE BelID=@BelID".
                        sbKeys.AppendFormat("{0}=@{0}", field.Key);
                        parameterAdd = true;
                    }
                    else if (!ignoreKeys.Contains(fkey))
                    {
                        if (updateKeys == null || updateKeys.Contains(fkey))
                        {
                            if (sbValues.Length > 0)
                            {
                                sbValues.Append(", ");
                            }

                            sbValues.AppendFormat("{0}=@{0}", field.Key);
                            parameterAdd = true;
                        }
                    }

                    // Only fields that made it into the statement get a parameter, so ignored or
                    // unlisted fields send nothing.
                    if (parameterAdd)
                    {
                        command.AddParameter(field.Key, field.Value);
                    }
                }

                string query = string.Format("UPDATE {0} SET {1} WHERE {2}", tableName, sbValues, sbKeys);
                TraceLog.LogVerbose("Update Qry " + query);
                command.CommandText = query;
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Daten einfügen
        /// </summary>
        /// <param name="tableName">Tabelle</param>
        /// <param name="autoIDField">AutoID-Feld</param>
        /// <param name="tanField">Tan-Feld</param>
        /// <param name="insertFields">Einfügefelder</param>
        /// <param name="ignoreFields">Ignoriere Felder</param>
        /// <param name="fields">Werte</param>
        public void Insert(string tableName, ref string? autoIDField, ref string? tanField, List<string>? insertFields, List<string> ignoreFields, Dictionary<string, object?> fields, out int? autoIDValue, out int? tanValue)
        {
            // Insert writes one row: every field except ignored ones and the auto-ID column,
            // limited to insertFields when given. The auto-ID and TAN field names are ref so they
            // come back in the dictionary's spelling.
            autoIDValue = null; tanValue = null;
            Context.OpenConnection();
            using (var command = Connection.CreateCommand())
            {
                //Felder die nicht beachtet werden
                HashSet<string> ignoreKeys = new HashSet<string>();
                if (ignoreFields != null)
                {
                    ignoreFields.ForEach(f => ignoreKeys.Add(f.ToLower()));
                }
                // The auto-ID column is always left out of the column list.
                if (!string.IsNullOrEmpty(autoIDField))
                {
                    ignoreKeys.Add(autoIDField.ToLower());
                }
                //Felder die eingefügt werden
                HashSet<string>? insertKeys = null;
                if (insertFields != null && insertFields.Count > 0)
                {
                    insertKeys = new HashSet<string>();
                    insertFields.ForEach(f => insertKeys.Add(f.ToLower()));
                }

                StringBuilder sbKeys = new StringBuilder();
                StringBuilder sbValues = new StringBuilder();

                foreach (var field in fields)
                {
                    string fkey = field.Key.ToLower();
                    bool parameterAdd = false;
                    bool parameterTanAdd = false;
                    // The TAN field is matched case-insensitively. Its value is replaced by a TAN
                    // from GetTan, and it is inserted even when ignored or not in insertFields. If
                    // no dictionary key matches, no TAN is fetched and tanValue stays null.
                    if (fkey.EqualsIgnoreCase(tanField))//ToLower schonmal nicht mehr nötig
                    {
                        tanField = field.Key;
                        tanValue = SageMandant.MainDevice.GetTan(tableName, SageMandantID);
                        parameterTanAdd = true;
                    }
                    if (!ignoreKeys.Contains(fkey) || parameterTanAdd)
                    {
                        if (insertKeys == null || insertKeys.Contains(fkey) || parameterTanAdd)
                        {
                            if (sbKeys.Length > 0)
                            {
                                sbKeys.Append(", ");
                            }
                            sbKeys.AppendFormat(field.Key);
                            if (sbValues.Length > 0)
                            {
                                sbValues.Append(", ");
                            }
                            sbValues.AppendFormat("@{0}", field.Key);
                            parameterAdd = true;
                        }
                    }

                    // The TAN parameter carries the fetched value, not whatever the dictionary
                    // held for that column.
                    if (parameterTanAdd)
                    {
                        command.AddParameter(field.Key, tanValue.Value);
                    }
                    else if (parameterAdd)
                    {
                        command.AddParameter(field.Key, field.Value);
                    }
                }
                // Example: table T, fields {ID, Name}, auto-ID "ID" gives "INSERT INTO T (Name)
                // VALUES (@Name);SELECT @@IDENTITY AS 'Identity'"; without an auto-ID field the
                // SELECT part is omitted.
                string query = string.Format("INSERT INTO {0} ({1}) VALUES ({2}){3}", tableName, sbKeys, sbValues, string.IsNullOrEmpty(autoIDField) ? string.Empty : ";SELECT @@IDENTITY AS 'Identity'");
                TraceLog.LogVerbose("Insert Qry " + query);
                command.CommandText = query;
                if (string.IsNullOrEmpty(autoIDField))
                {
                    command.ExecuteNonQuery();
                }
                else
                {
                    // The reader returns the identity row produced by the trailing SELECT in the
                    // same command.
                    using (var dataReader = command.ExecuteReader())
                    {
                        if (dataReader != null)
                        {
                            // When no row is read, autoIDValue stays null and autoIDField keeps
                            // the caller's spelling.
                            if (dataReader.Read())
                            {
                                var ordinal = dataReader.GetOrdinal("Identity");
                                int autoID = dataReader.GetValue(ordinal).AsInteger();
                                string key = autoIDField.ToLower();
                                // autoIDField is rewritten to the key spelling found in fields, so
                                // the caller can use it to address the dictionary.
                                var field = fields.FirstOrDefault(f => f.Key.EqualsIgnoreCase(key));
                                autoIDField = field.Key;
                                autoIDValue = autoID;
                            }
                        }
                    }
                }
            }
        }
    }

}
