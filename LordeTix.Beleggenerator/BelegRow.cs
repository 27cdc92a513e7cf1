/*
 * Wraps one DataRow of the header or position table and reads values from it through the field
 * mappings of the configuration. GetValue resolves a single FieldConfig against the row's columns
 * with a fallback to the field's default, while GetValueObject and GetValueTable first find that
 * FieldConfig by property name or by column name in either the header or the position field list.
 * Init builds the row's grouping key and fills the position properties from the position field
 * list; BelegKopf uses the same lookups with the header list for its own values.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

namespace LordeTix.Beleggenerator
{
    internal class BelegRow
    {
        public BeleggeneratorConfig Config { get; }
        public DataRow Row { get; }
        /// <summary>
        /// Back-reference to the header that owns this row, set by BelegKopf.Add.
        /// </summary>
        public BelegKopf Beleg { get; set; }

        /// <summary>
        ///  Gruppierungsschlüssel der Felder
        /// </summary>
        public string GroupKey { get;private set; }

        /// <summary>
        /// Handle
        /// </summary>
        public int? Handle { get; private set; }

        /// <summary>
        /// Artikelnummer
        /// </summary>
        public string Artikelnummer { get; private set; }

        /// <summary>
        /// Auspraegungshandle
        /// </summary>
        public int AuspraegungsHandle { get; private set; }

        /// <summary>
        /// Artikelmemo
        /// </summary>
        public string Artikelmemo { get; private set; }

        /// <summary>
        /// Positionstyp
        /// </summary>
        public int? Positionstyp { get; private set; }

        /// <summary>
        /// Menge
        /// </summary>
        public decimal? Menge { get; private set; }

        /// <summary>
        /// MengeBasis
        /// </summary>
        public decimal? MengeBasis { get; private set; }

        /// <summary>
        /// Einzelpreis
        /// </summary>
        public decimal? Einzelpreis { get; private set; }

        /// <summary>
        /// Liefertermin
        /// </summary>
        public DateTime? Liefertermin { get; private set; }

        /// <summary>
        /// Lagerplatz ID
        /// </summary>
        public int? PlatzID { get; private set; }

        /// <summary>
        /// Charge
        /// </summary>
        public string Charge { get; private set; }

        /// <summary>
        /// Verfallsdatum
        /// </summary>
        public DateTime? Verfallsdatum { get; private set; }

        /// <summary>
        /// Seriennummer
        /// </summary>
        public string Seriennummer { get; private set; }

        public Sagede.OfficeLine.Wawi.BelegEngine.BelegPosition Position { get; set; }

        public BelegRow(BeleggeneratorConfig config, DataRow row)
        {
            Config = config;
            Row = row;
        }

        public bool Init()
        {
            // A set GroupKey marks the row as already initialised, so repeated calls return true
            // without re-reading any value.
            if (this.GroupKey != null) return true;

            // The key joins the grouping field values between '@§@' markers, e.g. values A and 12
            // give '@§@A@§@12@§@'; rows with equal keys share all grouping values, and with no
            // grouping fields the key is just '@§@'.
            StringBuilder sb = new StringBuilder("@§@");
            foreach( var item in Config.GruppierenFields)
            {
                sb.Append(Converter.AsString(this.GetValue(item)));
                sb.Append("@§@");
            }
            this.GroupKey = sb.ToString();

            // Handle
            if (Config.HasPositionHandle)
            {
                // The position handle comes straight from the configured handle field and is only
                // read when one is configured.
                Handle = Converter.AsIntegerOrNull(this.GetValue(Config.PositionHandleField));
            }
            
            // Artikelnummer
            Artikelnummer = Converter.AsString(this.GetValueObject("Artikelnummer", false));
            // AuspraegungsHandle is a non-nullable int, unlike the other numeric position values.
            AuspraegungsHandle = Converter.AsInteger(this.GetValueObject("AuspraegungsHandle", false));

            // Artikelmemo
            Artikelmemo = Converter.AsString(this.GetValueObject("Artikelmemo", false));

            // Position
            var p = this.GetValueObject("Positionstyp", false);
            // Positionstyp accepts either a name or a number; an unmapped or null value leaves it
            // null.
            if (p != null)
            {
                if (p is string s)
                {
                    // Names are matched case-insensitively by prefix, so 'Artikelposition' or
                    // 'TEXT' select the Artikel and Text types.
                    s = s.ToLower();
                    if (s.StartsWith("artikel"))
                    {
                        this.Positionstyp = (int)Sagede.OfficeLine.Wawi.Tools.Positionstyp.Artikel;
                    }
                    else if (s.StartsWith("text"))
                    {
                        this.Positionstyp = (int)Sagede.OfficeLine.Wawi.Tools.Positionstyp.Text;
                    }
                    else if (s.StartsWith("alternativ"))
                    {
                        this.Positionstyp = (int)Sagede.OfficeLine.Wawi.Tools.Positionstyp.Alternativ;
                    }
                    else if (s.StartsWith("optional"))
                    {
                        this.Positionstyp = (int)Sagede.OfficeLine.Wawi.Tools.Positionstyp.Optional;
                    }
                    else if (Converter.AsIntegerOrNull(p).GetValueOrDefault() > 0)
                    {
                        this.Positionstyp = Converter.AsIntegerOrNull(p);
                    }
                    else if (s == "0")
                    {
                        this.Positionstyp = 0;
                    }
                }

                // Non-string values, and strings that none of the checks above recognised, are
                // passed to AsIntegerOrNull unchanged.
                if (!this.Positionstyp.HasValue)
                {
                    this.Positionstyp = Converter.AsIntegerOrNull(p);
                }
            }

            // Menge
            Menge = Converter.AsDecimalOrNull(this.GetValueObject("Menge", false));
            // Like Menge, every value below comes from the position field list, and an unmapped
            // name reaches the converter as null.
            MengeBasis = Converter.AsDecimalOrNull(this.GetValueObject("MengeBasis", false));
            Einzelpreis = Converter.AsDecimalOrNull(this.GetValueObject("Einzelpreis", false));
            Liefertermin = Converter.AsDateTimeOrNull(this.GetValueObject("Liefertermin", false));
            PlatzID = Converter.AsIntegerOrNull(this.GetValueObject("PlatzID", false));
            Charge = Converter.AsString(this.GetValueObject("Charge", false));
            Verfallsdatum = Converter.AsDateTimeOrNull(this.GetValueObject("Verfallsdatum", false));
            Seriennummer = Converter.AsString(this.GetValueObject("Seriennummer", false));

            return true;
        }

        /// <summary>
        /// Reads the mapped column if the row's table has it, converted to valueType; a missing
        /// column leaves value null.
        /// </summary>
        public object GetValue(FieldConfig fieldConfig, Type valueType = null)
        {
            object value = null;
            if (Row.Table.Columns.Contains(fieldConfig.TableField))
            {
                value = Converter.AsType(Row[fieldConfig.TableField], valueType);
            }
            // The field's Default, converted the same way, replaces the read value only when
            // Converter.IsDBNull reports it as a database null; with no default the result is
            // null.
            if (!Converter.IsDBNull(value)) return value;
            if (fieldConfig.HasDefault)
            {
                return Converter.AsType(fieldConfig.Default, valueType);
            }
            return null;
        }

        /// <summary>
        /// The lowercased name is compared exactly with ObjectProperty, so a field only matches if
        /// its ObjectProperty is stored in lower case; belege selects the header list instead of
        /// the position list, and an unmapped name returns null.
        /// </summary>
        public object GetValueObject(string propertyName, bool belege, Type valueType = null)
        {
            var search = propertyName.ToLower();
            var fields = belege ? Config.BelegeFields : Config.PositionenFields;
            var field = fields.Find(f => string.Equals(f.ObjectProperty, search));
            if (field == null) return null;
            return GetValue(field, valueType);
        }

        /// <summary>
        /// Looks a field up by its column name, lowering both sides so 'Menge' matches a column
        /// configured as 'MENGE'; the value comes back without a type conversion.
        /// </summary>
        public object GetValueTable(string tableFieldName, bool belege)
        {
            var search = tableFieldName.ToLower();
            var fields = belege ? Config.BelegeFields : Config.PositionenFields;
            var field = fields.Find(f => string.Equals(f.TableField.ToLower(), search));
            if (field == null) return null;
            return GetValue(field);
        }
    }
}
