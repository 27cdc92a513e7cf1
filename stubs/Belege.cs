// Stand-in for the host (not the real SDK): a plain document engine over the KHKVKBelege/KHKEKBelege tables and their lines.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using Sagede.Core.Tools;
using Sagede.OfficeLine.Data;
using Sagede.OfficeLine.Data.Entities;
using Sagede.OfficeLine.Engine;
using Sagede.OfficeLine.Wawi.Basic;
using Sagede.OfficeLine.Wawi.BelegBasic;
using Sagede.OfficeLine.Wawi.LagerEngine;
using Sagede.OfficeLine.Wawi.Tools;

namespace Sagede.OfficeLine.Wawi.Tools
{
    public enum Erfassungsart { VKLieferung = 4000, EKLieferung = 4100 }

    public enum Positionstyp { KeinArtikeltext = 0, Artikel = 1, Text = 3, Alternativ = 4, Optional = 7 }
}

namespace Sagede.OfficeLine.Wawi.BelegBasic
{
    public enum BelegSpeicherstatus { Standard = 0, Geparkt = 1 }

    public static class BelegeTable
    {
        public static string get_Belege(Erfassungsart erfassungsart, bool archiv) => erfassungsart == Erfassungsart.VKLieferung ? "KHKVKBelege" : "KHKEKBelege";
    }
}

namespace Sagede.Core.Tools
{
    public class ErrorCollection : List<string>
    {
        public string GetDescriptionSummary() => string.Join(Environment.NewLine, this);
    }
}

namespace Sagede.OfficeLine.Data.Entities
{
    /// <summary>A USER_ column of a document's head or line table.</summary>
    public class UserDefinedField
    {
        public string Name { get; set; }
        public object Value { get; set; }

        internal static List<UserDefinedField> ForColumns(List<string> columns)
            => columns.Where(c => c.StartsWith("USER_", StringComparison.OrdinalIgnoreCase))
                .Select(c => new UserDefinedField { Name = c }).ToList();
    }

    /// <summary>Writes an object's properties into the table columns of the same name, and reads them back.</summary>
    internal static class RowMapper
    {
        internal static List<string> Columns(AdoNetConnection connection, string table)
            => connection.Table($"PRAGMA table_info({table})").Rows.Cast<DataRow>().Select(r => Convert.ToString(r["name"])).ToList();

        internal static Dictionary<string, object> Read(object source, List<string> columns, List<UserDefinedField> userFields)
        {
            var values = new Dictionary<string, object>();
            foreach (var column in columns)
            {
                var property = source.GetType().GetProperty(column);
                if (property != null) values[column] = ToDb(property.GetValue(source));
            }
            foreach (var field in userFields) values[field.Name] = ToDb(field.Value);
            return values;
        }

        internal static void Write(object target, DataRow row, List<UserDefinedField> userFields)
        {
            foreach (DataColumn column in row.Table.Columns)
            {
                var value = row[column];
                var property = target.GetType().GetProperty(column.ColumnName, BindingFlags.Public | BindingFlags.Instance);
                if (value == DBNull.Value || property == null || property.GetSetMethod(true) == null) continue;
                var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                property.SetValue(target, type.IsEnum ? Enum.ToObject(type, Convert.ToInt32(value))
                    : type == typeof(bool) ? Convert.ToInt64(value) != 0
                    : Convert.ChangeType(value, type, CultureInfo.InvariantCulture));
            }
            foreach (var field in userFields) field.Value = row[field.Name] == DBNull.Value ? null : row[field.Name];
        }

        internal static int Insert(AdoNetConnection connection, string table, Dictionary<string, object> values)
        {
            string sql = $"INSERT INTO {table} ({string.Join(", ", values.Keys)}) VALUES ({string.Join(", ", values.Keys.Select(k => "@" + k))}); SELECT last_insert_rowid()";
            return Convert.ToInt32(connection.Scalar(sql, values.Select(v => ("@" + v.Key, v.Value)).ToArray()));
        }

        private static object ToDb(object value)
        {
            switch (value)
            {
                case null: return null;
                case DateTime date when date == default: return null;
                case DateTime date: return date.ToString(date.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                case Enum e: return Convert.ToInt32(e);
                case bool b: return b ? 1 : 0;
                default: return value;
            }
        }
    }
}

namespace Sagede.OfficeLine.Shared
{
    public static class ConversionHelper
    {
        public static string PlainTextToRtf(string text)
        {
            var sb = new StringBuilder(@"{\rtf1\ansi\deff0{\fonttbl{\f0 Arial;}}\f0\fs20 ");
            foreach (char c in text ?? string.Empty)
            {
                if (c == '\\' || c == '{' || c == '}') sb.Append('\\').Append(c);
                else if (c == '\n') sb.Append(@"\par ");
                else if (c == '\r') continue;
                else if (c > 127) sb.Append(@"\u").Append((int)c).Append('?');
                else sb.Append(c);
            }
            return sb.Append('}').ToString();
        }
    }
}

namespace Sagede.OfficeLine.Wawi.LagerEngine
{
    public class LagerPosition
    {
        public int PlatzHandle { get; set; }
        public string Kurzbezeichnung { get; set; }
        public decimal Menge { get; set; }
        public decimal MengeBasis { get; set; }
        public ChargenEintragCollection ChargenCollection { get; set; }
        public SeriennummernEintragCollection SeriennummernEintraege { get; set; }
    }

    public class LagerPositionCollection : List<LagerPosition>
    {
        public void Add(LagerPosition position, string key) => Add(position);
    }

    public class ChargenEintrag
    {
        public string Charge { get; set; }
        public decimal Menge { get; set; }
    }

    public class ChargenEintragCollection : List<ChargenEintrag> { }

    public class SeriennummernEintrag
    {
        public string Seriennummer { get; set; }
    }

    public class SeriennummernEintragCollection : List<SeriennummernEintrag> { }
}

namespace Sagede.OfficeLine.Wawi.Basic
{
    /// <summary>Prices from the stand-in database: the article's price and the account's discount.</summary>
    public static class Preise
    {
        public static void GetVKEinzelpreis(Mandant mandant, string artikelnummer, int auspraegung, string kto, DateTime datum, decimal menge, ref decimal einzelpreis,
            ref int vkId, ref string einzelpreisAnzeigeregel, bool preiskennzeichen, ref bool istTagespreisUngueltig, ref short rundungEP)
            => einzelpreis = Artikelpreis(mandant, artikelnummer, true);

        public static void GetVKRabattsatz(Mandant mandant, string artikelnummer, int auspraegung, string kto, DateTime datum, decimal menge, ref decimal rabatt, ref int vkId, ref bool kunde)
        {
            var value = Kontorabatt(mandant, kto);
            kunde = value != null;
            rabatt = Convert.ToDecimal(value ?? 0m);
        }

        public static void GetEKEinzelpreis(Mandant mandant, string artikelnummer, int auspraegung, string kto, decimal menge, ref decimal einzelpreis, ref decimal rabatt, ref int ekId)
        {
            einzelpreis = Artikelpreis(mandant, artikelnummer, false);
            rabatt = Convert.ToDecimal(Kontorabatt(mandant, kto) ?? 0m);
        }

        internal static decimal Artikelpreis(Mandant mandant, string artikelnummer, bool vk)
            => Convert.ToDecimal(mandant.MainDevice.ConnectionAdoNet.Scalar($"SELECT {(vk ? "Verkaufspreis" : "Einkaufspreis")} FROM KHKArtikel WHERE Artikelnummer = @a AND Mandant = @m",
                ("@a", artikelnummer), ("@m", mandant.Id)) ?? 0m);

        private static object Kontorabatt(Mandant mandant, string kto)
            => mandant.MainDevice.ConnectionAdoNet.Scalar("SELECT Rabatt FROM KHKKontokorrent WHERE Kto = @k AND Mandant = @m", ("@k", kto), ("@m", mandant.Id));
    }
}

namespace Sagede.OfficeLine.Wawi.BelegEngine
{
    public class Beleg : IDisposable
    {
        private readonly AdoNetConnection _connection;
        private readonly List<string> _columns;

        public Beleg(Mandant mandant, Erfassungsart erfassungsart, bool interaktiv)
        {
            Mandant = mandant;
            Erfassungsart = erfassungsart;
            _connection = mandant.MainDevice.ConnectionAdoNet;
            _columns = RowMapper.Columns(_connection, Table);
            LineColumns = RowMapper.Columns(_connection, Table + "Positionen");
            UserProperties = UserDefinedField.ForColumns(_columns);
        }

        internal List<string> LineColumns { get; }

        internal Mandant Mandant { get; }
        internal string Table => BelegeTable.get_Belege(Erfassungsart, false);
        internal bool IsVK => Erfassungsart == Erfassungsart.VKLieferung;

        public Erfassungsart Erfassungsart { get; }
        public int Handle { get; private set; }
        public string Belegkennzeichen { get; private set; }
        public string Belegart => Belegkennzeichen;
        public DateTime Belegdatum { get; private set; }
        public short Belegjahr { get; private set; }
        public int Belegnummer { get; private set; }
        public string BelegnummerFormatiert => Belegnummer == 0 ? string.Empty : Belegnummer.ToString(CultureInfo.InvariantCulture);
        public string A0Konto { get; set; }
        public int Adresse { get; private set; }
        public int VorgangsHandle { get; private set; }
        public BelegSpeicherstatus Speichermode { get; set; }
        public BelegSpeicherstatus Speicherstatus { get; private set; }
        public int Status { get; private set; }
        public int? Druckprozess { get; private set; }
        public string Bearbeiter { get; set; }
        public string StatusBearbeiter { get; set; }
        public int FibuHandle { get; private set; }
        public bool VKIstInteressent { get; set; }
        public bool VKHatProjektUpdate { get; set; }
        public string Zkd { get; private set; }
        public string Projekt { get; private set; }
        public string AbweichendesRechnungsKonto { get; private set; }
        public string Wkz { get; set; }
        public double Fremdwaehrungskurs { get; set; }
        public DateTime Aenderungsdatum { get; set; }
        public DateTime Liefertermin { get; set; }
        public int Lieferwoche { get; set; }
        public string Kopftext { get; set; }
        public string KopftextRtf { get; set; }
        public string Fusstext { get; set; }
        public string FusstextRtf { get; set; }
        public decimal Nettobetrag { get; private set; }
        public List<UserDefinedField> UserProperties { get; }
        public List<BelegPosition> Positionen { get; } = new List<BelegPosition>();
        public ErrorCollection Errors { get; } = new ErrorCollection();

        public bool Initialize(string belegkennzeichen, DateTime belegdatum, short belegjahr)
        {
            if (string.IsNullOrEmpty(belegkennzeichen) || belegkennzeichen[0] != (IsVK ? 'V' : 'E'))
            {
                Errors.Add($"Belegkennzeichen {belegkennzeichen} passt nicht zu Erfassungsart {(int)Erfassungsart}");
                return false;
            }
            Belegkennzeichen = belegkennzeichen;
            Belegdatum = belegdatum;
            Belegjahr = belegjahr;
            return true;
        }

        public bool Load(int handle)
        {
            var rows = _connection.Table($"SELECT * FROM {Table} WHERE BelID = @b AND Mandant = @m", ("@b", handle), ("@m", Mandant.Id)).Rows;
            if (rows.Count == 0)
            {
                Errors.Add($"Beleg {handle} nicht gefunden");
                return false;
            }
            RowMapper.Write(this, rows[0], UserProperties);
            Handle = handle;
            VorgangsHandle = Convert.ToInt32(rows[0]["VorgangID"]);
            Speichermode = Speicherstatus;
            foreach (DataRow row in _connection.Table($"SELECT * FROM {Table}Positionen WHERE BelID = @b ORDER BY Position", ("@b", handle)).Rows)
            {
                var position = new BelegPosition(this);
                position.Load(row);
                Positionen.Add(position);
            }
            return true;
        }

        public bool SetKonto(string kto, bool mitVorbelegung)
        {
            if (Mandant.MainDevice.Entities.Kontokorrent.GetItem(kto, Mandant.Id) == null)
            {
                Errors.Add($"Konto {kto} nicht gefunden");
                return false;
            }
            A0Konto = kto;
            return true;
        }

        public void SetAdresse(int adresse) => Adresse = adresse;

        public bool SetInteressentenvorlage(string vorlage)
        {
            if (string.IsNullOrEmpty(vorlage)) Errors.Add("Keine Interessentenvorlage");
            return !string.IsNullOrEmpty(vorlage);
        }

        public void SetVorgangsHandle(int vorgangsHandle) => VorgangsHandle = vorgangsHandle;
        public void SetAbweichendesRechnungsKonto(string kto, bool a, bool b) => AbweichendesRechnungsKonto = kto;
        public bool SetZkd(string zkd) { Zkd = zkd; return true; }
        public bool SetProjekt(string projekt) { Projekt = projekt; return true; }

        // The stand-in has no surcharges, graduated discounts or standard texts to read.
        public void ReadObligatorischeZuschlaege() { }
        public void ReadObligatorischeStaffelrabatte() { }
        public void ReadStandardTexte(bool kopfUndFuss) { }

        public void Renumber()
        {
            for (int i = 0; i < Positionen.Count; i++) Positionen[i].Position = i + 1;
        }

        public void Calculate(bool mitPositionen)
        {
            if (mitPositionen) Positionen.ForEach(p => p.Calculate());
            Nettobetrag = Positionen.Sum(p => p.Gesamtpreis);
        }

        public bool Validate()
        {
            if (string.IsNullOrEmpty(A0Konto)) Errors.Add("Kein Konto angegeben");
            return !string.IsNullOrEmpty(A0Konto);
        }

        /// <summary>A new document gets its ID, its number per type and year and, where none was set, a new VorgangsHandle.</summary>
        public bool Save(bool mitDruck)
        {
            if (Handle == 0)
            {
                Belegnummer = 1 + Convert.ToInt32(_connection.Scalar($"SELECT IFNULL(MAX(Belegnummer), 0) FROM {Table} WHERE Belegkennzeichen = @k AND Belegjahr = @j AND Mandant = @m",
                    ("@k", Belegkennzeichen), ("@j", Belegjahr), ("@m", Mandant.Id)));
                if (VorgangsHandle == 0) VorgangsHandle = Mandant.MainDevice.GetTan("KHKVorgaenge", Mandant.Id);
            }
            Speicherstatus = Speichermode;
            var values = RowMapper.Read(this, _columns, UserProperties);
            values["Mandant"] = Mandant.Id;
            values["VorgangID"] = VorgangsHandle;
            values.Remove("BelID");
            if (Handle == 0)
            {
                Handle = RowMapper.Insert(_connection, Table, values);
            }
            else
            {
                _connection.Execute($"DELETE FROM {Table} WHERE BelID = @b", ("@b", Handle));
                values["BelID"] = Handle;
                RowMapper.Insert(_connection, Table, values);
                _connection.Execute($"DELETE FROM {Table}Positionen WHERE BelID = @b", ("@b", Handle));
            }
            foreach (var position in Positionen)
            {
                position.Handle = RowMapper.Insert(_connection, Table + "Positionen", position.ToRow(LineColumns));
            }
            return true;
        }

        /// <summary>Marks the document as transferred to accounting.</summary>
        public void ReweUebergabe(DateTime datum) => FibuHandle = Handle;

        public void Dispose() { }
    }

    public class BelegPosition
    {
        public BelegPosition(Beleg parent)
        {
            Parent = parent;
            UserProperties = UserDefinedField.ForColumns(parent.LineColumns);
        }

        public Beleg Parent { get; }
        public int Handle { get; internal set; }
        public int Position { get; internal set; }
        public Positionstyp Positionstyp { get; private set; }
        public string Artikelnummer { get; private set; }
        public int AuspraegungsHandle { get; private set; }
        public string Bezeichnung1 { get; set; }
        public decimal Menge { get; set; }
        public decimal MengeBasis { get; set; }
        public decimal Einzelpreis { get; set; }
        public bool IstEinzelpreisManuell { get; set; }
        public decimal Gesamtpreis { get; private set; }
        public DateTime Liefertermin { get; set; }
        public int Lieferwoche { get; set; }
        public string Memo { get; set; }
        public string Langtext { get; set; }
        public string LangtextRtf { get; set; }
        public bool HatLagerfuehrung { get; private set; }
        public LagerPositionCollection Lagerplatz { get; } = new LagerPositionCollection();
        public List<UserDefinedField> UserProperties { get; }

        public void Initialize(Positionstyp positionstyp) => Positionstyp = positionstyp;

        public bool SetArtikel(string artikelnummer, int auspraegung)
        {
            var rows = Parent.Mandant.MainDevice.ConnectionAdoNet.Table("SELECT Bezeichnung1, Lagerfuehrung FROM KHKArtikel WHERE Artikelnummer = @a AND Mandant = @m",
                ("@a", artikelnummer), ("@m", Parent.Mandant.Id)).Rows;
            if (rows.Count == 0)
            {
                Parent.Errors.Add($"Artikel {artikelnummer} nicht gefunden");
                return false;
            }
            Artikelnummer = artikelnummer;
            AuspraegungsHandle = auspraegung;
            Bezeichnung1 = Convert.ToString(rows[0][0]);
            HatLagerfuehrung = Convert.ToInt64(rows[0][1]) != 0;
            return true;
        }

        // The stand-in keeps one unit per article, so there is nothing to convert.
        public void RefreshBasismenge(bool runden, int stellen) { }
        public void RefreshMenge(bool runden, int stellen) { }

        public void RefreshArtikelpreis() => Einzelpreis = Preise.Artikelpreis(Parent.Mandant, Artikelnummer, Parent.IsVK);

        public void Calculate() => Gesamtpreis = Math.Round(Menge * Einzelpreis, 2);

        internal Dictionary<string, object> ToRow(List<string> columns)
        {
            var values = RowMapper.Read(this, columns, UserProperties);
            values["BelPosID"] = Handle == 0 ? (object)null : Handle;
            values["BelID"] = Parent.Handle;
            values["Mandant"] = Parent.Mandant.Id;
            values["AuspraegungID"] = AuspraegungsHandle;
            var lager = Lagerplatz.FirstOrDefault();
            values["PlatzID"] = lager?.PlatzHandle > 0 ? lager.PlatzHandle : (int?)null;
            values["Chargen"] = lager?.ChargenCollection == null ? null : string.Join(";", lager.ChargenCollection.Select(c => $"{c.Menge.ToString(CultureInfo.InvariantCulture)}|{c.Charge}"));
            values["Seriennummern"] = lager?.SeriennummernEintraege == null ? null : string.Join(",", lager.SeriennummernEintraege.Select(s => s.Seriennummer));
            return values;
        }

        internal void Load(DataRow row)
        {
            RowMapper.Write(this, row, UserProperties);
            Handle = Convert.ToInt32(row["BelPosID"]);
            AuspraegungsHandle = Convert.ToInt32(row["AuspraegungID"] == DBNull.Value ? 0 : row["AuspraegungID"]);
            if (row["PlatzID"] == DBNull.Value && row["Chargen"] == DBNull.Value && row["Seriennummern"] == DBNull.Value) return;
            var lager = new LagerPosition { PlatzHandle = Convert.ToInt32(row["PlatzID"] == DBNull.Value ? 0 : row["PlatzID"]), Menge = Menge, MengeBasis = MengeBasis };
            if (row["Chargen"] != DBNull.Value)
            {
                lager.ChargenCollection = new ChargenEintragCollection();
                lager.ChargenCollection.AddRange(Convert.ToString(row["Chargen"]).Split(';').Select(c => c.Split('|'))
                    .Select(c => new ChargenEintrag { Menge = decimal.Parse(c[0], CultureInfo.InvariantCulture), Charge = c[1] }));
            }
            if (row["Seriennummern"] != DBNull.Value)
            {
                lager.SeriennummernEintraege = new SeriennummernEintragCollection();
                lager.SeriennummernEintraege.AddRange(Convert.ToString(row["Seriennummern"]).Split(',').Select(s => new SeriennummernEintrag { Seriennummer = s }));
            }
            Lagerplatz.Add(lager);
        }
    }
}
