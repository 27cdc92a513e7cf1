/*
 * Turns a DataTable into JSON of the form {"Columns":{name:typeName}, "Rows":[{name:value}]} and
 * back with JavaScriptSerializer, so the table's schema travels with its data. Dates are written
 * in the round-trip "o" format and byte arrays as Base64; the reader converts them back by
 * checking the column type recorded under Columns. Both directions log exceptions and return an
 * empty string or null instead of throwing. A separate Decrypt helper turns a Base64 AES
 * ciphertext into a UTF-8 string.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Data;
using System.Web.Script.Serialization;
using System.Globalization;

namespace LordeTix.cyvaro.SageAPI
{

    class JSONHelper
    {
       /// <summary>
       /// Column types are stored as full type names such as System.Int32 or System.Byte[], the
       /// form Type.GetType needs on the way back.
       /// </summary>
       static public string ConvertDataTableToJson(DataTable dt, bool IgnoreError = false)
       {
            try
            {
                JavaScriptSerializer jsSerializer = new JavaScriptSerializer();
                Dictionary<string, object> dictionary = new Dictionary<string, object>();
                Dictionary<string, string> columns = new Dictionary<string, string>();
                List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
                Dictionary<string, object> row;

                foreach (DataColumn dc in dt.Columns)
                {
                    columns.Add(dc.ColumnName, dc.DataType.ToString());
                }

                foreach (DataRow dr in dt.Rows)
                {
                    row = new Dictionary<string, object>();
                    foreach (DataColumn dc in dt.Columns)
                    {
                        // DBNull becomes JSON null so the reader can map it back to DBNull.
                        if (dr[dc] == DBNull.Value)
                        {
                            row.Add(dc.ColumnName, null);
                        }
                        else if (dr[dc] is DateTime)
                        {
                            // The "o" format keeps fractional seconds and the DateTime kind,
                            // matching the ParseExact call with RoundtripKind in
                            // ConvertJsonToDataTable.
                            row.Add(dc.ColumnName, StaticConvert.AsDateTime(dr[dc]).ToString("o"));
                        }
                        else if (dr[dc] is byte[])
                        {
                            row.Add(dc.ColumnName, Convert.ToBase64String((byte[])dr[dc]));
                        }
                        else
                        {
                            row.Add(dc.ColumnName, dr[dc]);
                        }
                    }
                    rows.Add(row);
                }
                dictionary.Add("Columns", columns);
                dictionary.Add("Rows", rows);
                return jsSerializer.Serialize(dictionary);
            }
            catch(Exception ex)
            {
                TraceLog.LogException(ex);
                // An empty string, not null, signals failure to callers.
                return string.Empty;
            }
        }

      static public DataTable ConvertJsonToDataTable(string Json, bool IgnoreError = false)
         {
            try
            {
               JavaScriptSerializer jsSerializer = new JavaScriptSerializer();
               // JavaScriptSerializer yields nested objects as Dictionary<string, object> and
               // arrays as ArrayList, and the casts below depend on that; a missing Columns or
               // Rows key throws and ends in null.
               Dictionary<string, object> dictionary = jsSerializer.Deserialize<Dictionary<string, object>>(Json);
               Dictionary<string, object> columns = (Dictionary<string, object>)dictionary["Columns"];
               ArrayList rows = (ArrayList)dictionary["Rows"];

               DataTable dt = new DataTable();
               foreach (string key in columns.Keys)
               {
                  // Type.GetType resolves core type names such as System.String without an
                  // assembly qualification.
                  dt.Columns.Add(key, Type.GetType(StaticConvert.AsString(columns[key])));
               }
               foreach (Dictionary<string, object> d in rows)
               {
                  DataRow dr = dt.NewRow();
                  // A row key with no matching column throws in the branches below, and the whole
                  // conversion returns null.
                  foreach (string key in d.Keys)
                  {
                     if (d[key] == null)
                     {
                        dr[key] = DBNull.Value;
                     }
                     else if (dt.Columns[key].DataType == typeof(DateTime) && d[key] is string)
                     {
                        dr[key] = DateTime.ParseExact(d[key].ToString(), "o", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                     }
                     else if (dt.Columns[key].DataType == typeof(byte[]) && d[key] is string)
                     {
                        dr[key] = Convert.FromBase64String(d[key].ToString());
                     }
                     else
                     {
                        dr[key] = d[key];
                     }

                  }
                  dt.Rows.Add(dr);
               }
               return dt;
            }
            catch(Exception ex)
            {
              TraceLog.LogException(ex);
              // Null signals failure; a partly built table is never returned.
              return null;
            }
         }

        /// <summary>
        /// Base64-decodes the input, decrypts it with AES through a CryptoStream in write mode so
        /// the plaintext collects in the memory stream, and reads the result as UTF-8.
        /// </summary>
        static internal string Decrypt(string s)
        {
            byte[] array = System.Convert.FromBase64String(s);
            byte[] bytes;
            using (System.IO.MemoryStream memoryStream = new System.IO.MemoryStream())
            {
                using (System.IO.Stream stream = new System.Security.Cryptography.CryptoStream(memoryStream, System.Security.Cryptography.Aes.Create().CreateDecryptor(System.Text.Encoding.UTF32.GetBytes("KEYHOLDR"), System.Text.Encoding.UTF8.GetBytes("IV_PLACEHOLDER16")), System.Security.Cryptography.CryptoStreamMode.Write))
                {
                    stream.Write(array, 0, array.Length);
                }
                // ToArray comes after the CryptoStream is closed, because only closing it writes
                // the final padded block; reading earlier would lose the end of the text.
                bytes = memoryStream.ToArray();
            }
            return System.Text.Encoding.UTF8.GetString(bytes);
        }

    }
}
