/*
 * Describes one field mapping read from an XML element: where a value comes from, where it goes,
 * its default, how it is appended, grouping, sort order, font styling and which position kind it
 * applies to. The constructor only stores the element; Init must run before the properties are
 * read, because it fills them and then derives the Has/Is flags from them. IsValid then filters
 * mappings by a position's type.
 */
using Sagede.Shared.RealTimeData.Common;
using Sagede.OfficeLine.Wawi.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace LordeTix.Beleggenerator
{
    internal class FieldConfig : ConfigBase
    {
        public string ObjectProperty { get; private set; }
        public string TableField { get; private set; }
        public string Default { get; private set; }
        public int? Order { get; private set; }
        public bool Gruppieren { get; private set; }
        public string BelegFeld { get; private set; }

        public bool IsObjectMapping { get; private set; }
        public bool HasDefault { get; private set; }
        public bool HasBelegFeld { get; private set; }
        public bool IsUserFeld { get; private set; }
        public bool IsOrderFeld { get; private set; }

        public AppendMode Append { get; private set; }
        public string AppendSeparator { get; private set; }

        public string SetTableValue { get; private set; }

        public string Font { get; private set; }
        public double? FontSize { get; private set; }
        public bool Bold { get; private set; }
        public bool Italic { get; private set; }
        public bool Underline { get; private set; }

        /// <summary>
        /// Stays Alle unless Init finds a Positionstyp attribute starting with a or t.
        /// </summary>
        public PosTyp PositionsTyp { get; private set; } = PosTyp.Alle;


        public enum AppendMode
        {
            kein,
            vor,
            hinter,
            format
        }

        public enum PosTyp
        {
            Alle,
            Artikel,
            Text
        }
        public FieldConfig(Dictionary<string, object> variables, NamedParameters parameters, XElement element) : base(variables, parameters, element)
        { }

        /// <summary>
        /// Attributes may use their main name or, where a second name is given, an alternative one,
        /// and their values arrive already placeholder-expanded. The result is always true.
        /// </summary>
        public bool Init()
        {
            // Lowercased so that the user_ prefix test and the Exclude_Fields lookup below compare
            // in lower case.
            ObjectProperty = GetElementAttribute("ObjectProperty", "Ziel")?.ToLower();
            TableField = GetElementAttribute("TabellenFeld", "Quelle").AsString();
            Default = GetElementAttribute("Standard");
            Gruppieren = GetElementAttribute("Gruppieren").AsBoolean();
            Order = GetElementAttribute("Sortierung").AsIntegerOrNull();
            BelegFeld = GetElementAttribute("BelegeTabellenFeld", "Referenz");
            string attr = GetElementAttribute("Anhang");
            // Lowercasing matches the lower-case enum names, so "Hinter" becomes hinter;
            // Enum.TryParse also accepts numeric strings. An unparseable value leaves Append
            // unchanged, which is kein on a fresh instance.
            if (!String.IsNullOrEmpty(attr) && Enum.TryParse(attr.ToLower(), out AppendMode result))
            {
                Append = result;
            }
            AppendSeparator = GetElementAttribute("AnhangFormat").AsString();
            SetTableValue = GetElementAttribute("SetzeTabellenWert");
            
            Font = GetElementAttribute("Schriftart");
            FontSize = GetElementAttribute("Schriftgroesse").AsDoubleOrNull();
            Bold = GetElementAttribute("Fett").AsBoolean();
            Italic = GetElementAttribute("Kursiv").AsBoolean();
            Underline = GetElementAttribute("Unterstrichen").AsBoolean();
            attr = GetElementAttribute("Positionstyp");
            if (!String.IsNullOrEmpty(attr))
            {
                // Only the first letter counts: "Artikel" or "a" give Artikel, "Text" gives Text,
                // and any other value keeps Alle.
                if (attr.ToLower().StartsWith("a"))
                {
                    PositionsTyp = PosTyp.Artikel;
                }
                else if (attr.ToLower().StartsWith("t"))
                {
                    PositionsTyp = PosTyp.Text;
                }
            }

            HasDefault = !String.IsNullOrEmpty(Default);
            IsUserFeld = ObjectProperty.AsString().StartsWith("user_");
            // A user_ field or a name listed in MyConstants.Exclude_Fields is never an object
            // mapping, even when ObjectProperty is set.
            IsObjectMapping = !IsUserFeld && !String.IsNullOrEmpty(ObjectProperty) && !MyConstants.Exclude_Fields.Contains(ObjectProperty);
            HasBelegFeld = !String.IsNullOrEmpty(BelegFeld);
            // A sort field needs both a Sortierung value and a source table field.
            IsOrderFeld = Order.HasValue && !String.IsNullOrEmpty(TableField);

            return true;
        }

        /// <summary>
        /// Alle accepts every position; Artikel and Text accept only positions of the matching
        /// type.
        /// </summary>
        public bool IsValid(Positionstyp positionstyp)
        {
            switch (PositionsTyp)
            {
                case PosTyp.Alle:
                    return true;
                case PosTyp.Artikel:
                    return positionstyp == Positionstyp.Artikel;
                case PosTyp.Text:
                    return positionstyp == Positionstyp.Text;
                default:
                    return false;
            }
        }

    }
}
