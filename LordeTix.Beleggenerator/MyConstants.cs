using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace LordeTix.Beleggenerator
{
    /// <summary>
    /// Holds the element names of the configuration XML and the field names used for documents and
    /// positions. The XML strings are German and differ from the constant names, so XML_Command is
    /// written as "Abfrage" in the file. Exclude_Fields stores lowercase names in a HashSet with
    /// the default comparer, so a lookup only finds a name when the caller lowercases the key as
    /// well. The set can refer to constants declared further down because const values are fixed at
    /// compile time. If those constants were turned into static readonly fields, they would still
    /// be null when the set is built, and ToLower would throw. RTF_Fields keeps its names in their
    /// original case and is matched case-sensitively. A key joined with KeySeparator stays
    /// unambiguous only while neither of the two names contains "@§@". XML_NameSpace is
    /// XNamespace.None, so names built from it match only elements without a namespace.
    /// </summary>
    internal class MyConstants
    {
        /// <summary>
        /// Wird auch im Installer verwendet
        /// </summary>
        public const string License_ApplicationKey = "LordeTix.Beleggenerator";
        /// <summary>
        /// Wird auch im Installer verwendet
        /// </summary>
        public const string License_ApplicationBuild = "1.00";
        /// <summary>
        /// Wird auch im Installer verwendet
        /// </summary>
        public const string License_SageVersion = "9.0";
        public const int License_HoursValid = 1;

        /// <summary>
        /// Name des XML-Roots im Konfigurationsfile und Settings
        /// </summary>
        public const string XML_Root = "Beleggenerator";
        /// <summary>
        /// Name des XML-InEinemVorgang im Konfigurationsfile
        /// </summary>
        public const string XML_InEinemVorgang = "InEinemVorgang";
        /// <summary>
        /// Name des XML-parken im Konfigurationsfile
        /// </summary>
        public const string XML_Parken = "Parken";
        /// <summary>
        /// Name des XML-ConnectionString im Konfigurationsfile
        /// </summary>
        public const string XML_ConnectionString = "DatenbankVerbindung";
        /// <summary>
        /// Name des XML-Belege im Konfigurationsfile
        /// </summary>
        public const string XML_Belege = "Belege";
        /// <summary>
        /// Name des XML-Positionen im Konfigurationsfile
        /// </summary>
        public const string XML_Positionen = "Positionen";
        /// <summary>
        /// Name des XML-TableName im Konfigurationsfile
        /// </summary>
        public const string XML_TableName = "Tabelle";
        /// <summary>
        /// Name des XML-Command im Konfigurationsfile
        /// </summary>
        public const string XML_Command = "Abfrage";
        /// <summary>
        /// Name des XML-AfterCommand im Konfigurationsfile
        /// </summary>
        public const string XML_AfterCommand = "Skript";
        /// <summary>
        /// Name des XML-Field im Konfigurationsfile
        /// </summary>
        public const string XML_Field = "Feld";
        /// <summary>
        /// Name des XML-Property im Konfigurationsfile
        /// </summary>
        public const string XML_Property = "ObjectProperty";
        /// <summary>
        /// Name des XML-Ziel im Konfigurationsfile
        /// </summary>
        public const string XML_Ziel = "Ziel";
        /// <summary>
        /// Name des XML-Tabellenfeldes im Konfigurationsfile
        /// </summary>
        public const string XML_TableField = "TabellenFeld";
        /// <summary>
        /// Name des XML-Quelle im Konfigurationsfile
        /// </summary>
        public const string XML_Quelle = "Quelle";
        /// <summary>
        /// Name des XML-Gruppieren im Konfigurationsfile
        /// </summary>
        public const string XML_Gruppieren = "Gruppieren";
        /// <summary>
        /// Name des XML-Default im Konfigurationsfile
        /// </summary>
        public const string XML_Default = "Standard";
        /// <summary>
        /// Name des XML-Order im Konfigurationsfile
        /// </summary>
        public const string XML_Order = "Sortierung";
        /// <summary>
        /// Name des XML-Belegfeld im Konfigurationsfile
        /// </summary>
        public const string XML_BelegFeld = "BelegeTabellenFeld";
        /// <summary>
        /// Name des XML-Referenz im Konfigurationsfile
        /// </summary>
        public const string XML_Referenz = "Referenz";
        /// <summary>
        /// Name des XML-Anhang im Konfigurationsfile
        /// </summary>
        public const string XML_Anhang = "Anhang";
        /// <summary>
        /// Name des XML-Anhangformat im Konfigurationsfile
        /// </summary>
        public const string XML_AnhangFormat = "AnhangFormat";
        /// <summary>
        /// Name des XML-Tabellenwert im Konfigurationsfile
        /// </summary>
        public const string XML_SetTableValue = "SetzeTabellenWert";
        /// <summary>
        /// Name des XML-Schriftart im Konfigurationsfile
        /// </summary>
        public const string XML_Font = "Schriftart";
        /// <summary>
        /// Name des XML-Schriftgroesse im Konfigurationsfile
        /// </summary>
        public const string XML_Fontsize = "Schriftgroesse";
        /// <summary>
        /// Name des XML-Fett im Konfigurationsfile
        /// </summary>
        public const string XML_Bold = "Fett";
        /// <summary>
        /// Name des XML-Kursiv im Konfigurationsfile
        /// </summary>
        public const string XML_Italic = "Kursiv";
        /// <summary>
        /// Name des XML-Unterstrichen im Konfigurationsfile
        /// </summary>
        public const string XML_Underline = "Unterstrichen";
        /// <summary>
        /// Name des XML-PositionsTyp im Konfigurationsfile
        /// </summary>
        public const string XML_PosTyp = "Positionstyp";

        /// <summary>
        /// Trennzeichen zwischen den zwei Eigenschaftsbezeichnungen
        /// </summary>
        public const string KeySeparator = "@§@";

        /// <summary>
        /// Prefix für Felder einer BelegRow die aus den User_-Feldern gefüllt werden
        /// </summary>
        public const string UserFieldPrefix = "user_";

        /// <summary>
        /// Kein XML-Element
        /// </summary>
        public static XNamespace XML_NameSpace { get { return XNamespace.None; } }

        /// <summary>
        /// Liste der standard-Felder der Tabellen
        /// </summary>

        public static readonly HashSet<string> Exclude_Fields = new HashSet<string>(new string[]{
            Field_Handle.ToLower(),
            Field_Erfassungsart.ToLower(),
            Field_Belegkennzeichen.ToLower(),
            Field_Belegdatum.ToLower(),
            Field_VKA0AdressNummer.ToLower(),
            Field_A0Konto.ToLower(),
            Field_VorgangsHandle.ToLower(),
            Field_Zkd.ToLower(),
            Field_Wkz.ToLower(),
            Field_Fremdwaehrungskurs.ToLower(),
            Field_Projekt.ToLower(),
            Field_Aenderungsdatum.ToLower(),
            Field_Anlagebenutzer.ToLower(),
            Field_Druckprozess.ToLower(),
            Field_AbweichendesRechnungsKonto.ToLower(),
            Field_Positionstyp.ToLower(),
            Field_Artikelnummer.ToLower(),
            Field_AuspraegungsHandle.ToLower(),
            Field_Menge.ToLower(),
            Field_MengeBasis.ToLower(),
            Field_Einzelpreis.ToLower(),
            Field_Liefertermin.ToLower(),
            Field_Artikelmemo.ToLower(),
            Field_PlatzID.ToLower(),
            Field_Charge.ToLower(),
            Field_Verfallsdatum.ToLower(),
        });

        /// <summary>
        /// Liste der RTF-Felder
        /// </summary>
        public static readonly HashSet<string> RTF_Fields = new HashSet<string>(new string[]{
            "Kopftext",
            "Fusstext",
            "Langtext",
            "Dimensionstext"
        });

        /// <summary>
        /// Name des Handle-Feldes
        /// </summary>
        public const string Field_Handle = "Handle";

        /// <summary>
        /// Name des Belegkennzeichen-Feldes
        /// </summary>
        public const string Field_Belegkennzeichen = "Belegkennzeichen";

        /// <summary>
        /// Name des Belegdatum-Feldes
        /// </summary>
        public const string Field_Belegdatum = "Belegdatum";

        /// <summary>
        /// Name des VKA0AdressNummer-Feldes
        /// </summary>
        public const string Field_VKA0AdressNummer = "VKA0AdressNummer";

        /// <summary>
        /// Name des A0Konto-Feldes
        /// </summary>
        public const string Field_A0Konto = "A0Konto";

        /// <summary>
        /// Name des VorgangsHandle-Feldes
        /// </summary>
        public const string Field_VorgangsHandle = "VorgangsHandle";

        /// <summary>
        /// Name des Zkd-Feldes
        /// </summary>
        public const string Field_Zkd = "Zkd";

        /// <summary>
        /// Name des Wkz-Feldes
        /// </summary>
        public const string Field_Wkz = "Wkz";

        /// <summary>
        /// Name des Fremdwaehrungskurs-Feldes
        /// </summary>
        public const string Field_Fremdwaehrungskurs = "Fremdwaehrungskurs";

        /// <summary>
        /// Name des Projekt-Feldes
        /// </summary>
        public const string Field_Projekt = "Projekt";

        /// <summary>
        /// Name des Aenderungsdatum-Feldes
        /// </summary>
        public const string Field_Aenderungsdatum = "Aenderungsdatum";

        /// <summary>
        /// Name des Anlagebenutzer-Feldes
        /// </summary>
        public const string Field_Anlagebenutzer = "Anlagebenutzer";

        /// <summary>
        /// Name des Erfassungsart-Feldes
        /// </summary>
        public const string Field_Erfassungsart = "Erfassungsart";

        /// <summary>
        /// Name des Druckprozess-Feldes
        /// </summary>
        public const string Field_Druckprozess = "Druckprozess";

        /// <summary>
        /// Name des AbweichendesRechnungsKonto-Feldes
        /// </summary>
        public const string Field_AbweichendesRechnungsKonto = "AbweichendesRechnungsKonto";

        /// <summary>
        /// Name des Positionstyp-Feldes
        /// </summary>
        public const string Field_Positionstyp = "Positionstyp";

        /// <summary>
        /// Name des Artikelnummer-Feldes
        /// </summary>
        public const string Field_Artikelnummer = "Artikelnummer";

        /// <summary>
        /// Name des AuspraegungsHandle-Feldes
        /// </summary>
        public const string Field_AuspraegungsHandle = "AuspraegungsHandle";

        /// <summary>
        /// Name des Menge-Feldes
        /// </summary>
        public const string Field_Menge = "Menge";

        /// <summary>
        /// Name des MengeBasis-Feldes
        /// </summary>
        public const string Field_MengeBasis = "MengeBasis";

        /// <summary>
        /// Name des Einzelpreis-Feldes
        /// </summary>
        public const string Field_Einzelpreis = "Einzelpreis";

        /// <summary>
        /// Name des Liefertermin-Feldes
        /// </summary>
        public const string Field_Liefertermin = "Liefertermin";

        /// <summary>
        /// Name des Artikelmemo-Feldes
        /// </summary>
        public const string Field_Artikelmemo = "Artikelmemo";

        /// <summary>
        /// Name des PlatzID-Feldes
        /// </summary>
        public const string Field_PlatzID = "PlatzID";

        /// <summary>
        /// Name des Charge-Feldes
        /// </summary>
        public const string Field_Charge = "Charge";

        /// <summary>
        /// Name des Verfallsdatum-Feldes
        /// </summary>
        public const string Field_Verfallsdatum = "Verfallsdatum";

        /// <summary>
        /// Name des Seriennummer-Feldes
        /// </summary>
        public const string Field_Seriennummer = "Seriennummer";

        /// <summary>
        /// Name der Variable für die Configuration
        /// </summary>
        public const string Variable_Config = "Config";
    }
}
