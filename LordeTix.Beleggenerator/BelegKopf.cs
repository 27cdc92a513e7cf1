/*
 * Models one document header built from a header BelegRow plus further rows attached to it, and
 * turns the header row's configured fields into typed properties. The constructor registers the
 * head row as the first entry of Rows, and Add links every further row back to this header through
 * BelegRow.Beleg. Init must run before the properties are read: it decides whether the document is
 * a sales (VK) or purchase (EK) document, checks the Belegkennzeichen where it is needed, and then
 * reads the remaining header values through the configuration's header field list.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Sagede.OfficeLine.Wawi.Tools;

namespace LordeTix.Beleggenerator
{
    internal class BelegKopf
    {
        /// <summary>
        /// Kopfzeile
        /// </summary>
        public BelegRow HeadRow { get; }
        public BeleggeneratorConfig Config { get; }

        /// <summary>
        /// Handle
        /// </summary>
        public int? Handle { get; private set; }

        /// <summary>
        /// Belegkennzeichen
        /// </summary>
        public string Belegkennzeichen { get; private set; }
        /// <summary>
        /// True for sales documents, false for purchase documents; set by Init from Erfassungsart
        /// or, failing that, from the first letter of Belegkennzeichen.
        /// </summary>
        public bool IsVK { get; private set; }

        /// <summary>
        /// Adressnummer
        /// </summary>
        public int? VKA0AdressNummer { get; private set; }

        /// <summary>
        /// Belegnummer Vorgang
        /// </summary>
        public int? VorgangsHandle { get; private set; }

        /// <summary>
        /// Datum
        /// </summary>
        public DateTime? Belegdatum { get; private set; }

        /// <summary>
        /// Konto
        /// </summary>
        public string A0Konto { get; set; }

        /// <summary>
        /// Zahlungskondition
        /// </summary>
        public string Zkd { get; private set; }

        /// <summary>
        /// Projektname
        /// </summary>
        public string Projekt { get; private set; }

        /// <summary>
        /// Fremdwährung
        /// </summary>
        public string Wkz { get; private set; }

        /// <summary>
        /// Fremdwährungskurs
        /// </summary>
        public double? Fremdwaehrungskurs { get; private set; }

        /// <summary>
        /// Änderungsdatum
        /// </summary>
        public DateTime? Aenderungsdatum { get; private set; }

        /// <summary>
        /// Anlagebenutzer
        /// </summary>
        public string Anlagebenutzer { get; private set; }

        /// <summary>
        /// Druckprozess
        /// </summary>
        public int? Druckprozess { get; private set; }

        /// <summary>
        /// Abweichender Rechnungsempfänger
        /// </summary>
        public string AbweichendesRechnungsKonto { get; private set; }

        /// <summary>
        /// Lieferdatum
        /// </summary>
        public DateTime? Liefertermin { get; private set; }

        /// <summary>
        /// Holds the head row at index 0, followed by the rows passed to Add.
        /// </summary>
        public List<BelegRow> Rows { get; } = new List<BelegRow>();

        public Sagede.OfficeLine.Wawi.BelegEngine.Beleg Beleg { get; set; }

        public BelegKopf(BeleggeneratorConfig config, BelegRow head)
        {
            Config = config;

            HeadRow = head;
            // Registering through Add also sets the head row's back-reference to this header.
            this.Add(HeadRow);
        }

        public void Add(BelegRow row)
        {
            Rows.Add(row);
            row.Beleg = this;
        }

        public bool Init()
        {
            bool? isVK = null;
            // Erfassungsart is looked up among the header fields and upper-cased, so 'e' and 'E'
            // both select the purchase side.
            var erfassungsart = Converter.AsString(HeadRow.GetValueObject("Erfassungsart", true)).ToUpper();
            if (!string.IsNullOrEmpty(erfassungsart))
            {
                if (erfassungsart.StartsWith("E"))
                {
                    isVK = false;
                }
                else if (erfassungsart.StartsWith("V"))
                {
                    isVK = true;
                }
                else
                {
                    // Any other text is read as a number and compared with the VKLieferung and
                    // EKLieferung enum values; a number matching neither leaves the side
                    // undecided.
                    var erfassungsartNummer = Converter.AsInteger(erfassungsart);
                    if (erfassungsartNummer == (int)Erfassungsart.VKLieferung)
                    {
                        isVK = true;
                    }
                    else if (erfassungsartNummer == (int)Erfassungsart.EKLieferung)
                    {
                        isVK = false;
                    }
                }
            }

            // Belegkennzeichen is required when no header handle field is configured or when
            // Erfassungsart did not settle the side; only then is it read, so with a handle and a
            // known side it stays null.
            if (!Config.HasBelegeHandle || !isVK.HasValue)
            {
                // Belegkennzeichen
                Belegkennzeichen = Converter.AsString(HeadRow.GetValueObject("Belegkennzeichen", true)).ToUpper();
                if (string.IsNullOrEmpty(Belegkennzeichen))
                {
                    TraceLog.LogError("Beleg ohne Belegkennzeichen");
                    return false;
                }
                // The code must have exactly three characters; a two- or four-character code fails
                // Init with an error log.
                if (Belegkennzeichen.Length != 3)
                {
                    TraceLog.LogError("Belegkennzeichen falsche Länge {0}", Belegkennzeichen);
                    return false;
                }
            }

            // Reaching here undecided means Belegkennzeichen was read and checked above, so a code
            // starting with V marks a sales document, one starting with E a purchase document, and
            // any other first letter fails Init.
            if (!isVK.HasValue)
            {
                if (Belegkennzeichen.StartsWith("E"))
                {
                    isVK = false;
                }
                else if (Belegkennzeichen.StartsWith("V"))
                {
                    isVK = true;
                }
                else
                {
                    TraceLog.LogError("Unbekanntes Belegkennzeichen {0}", Belegkennzeichen);
                    return false;
                }
            }

            IsVK = isVK.Value;

            if (IsVK)
            {
                // The address number is only read for sales documents and stays null otherwise.
                VKA0AdressNummer = Converter.AsIntegerOrNull(HeadRow.GetValueObject("VKA0AdressNummer", true));
            }

            // The handle comes from the configured handle field itself rather than from a named
            // property, and is only read when such a field exists.
            if (Config.HasBelegeHandle)
            {
                // Belegnummer
                Handle = Converter.AsIntegerOrNull(HeadRow.GetValue(Config.BelegHandleField));
            }
            // Datum
            Belegdatum = Converter.AsDateTimeOrNull(HeadRow.GetValueObject("Belegdatum", true));

            // Konto
            A0Konto = Converter.AsString(HeadRow.GetValueObject("A0Konto", true)).ToUpper();

            // Belegnummer Vorgang
            VorgangsHandle = Converter.AsIntegerOrNull(HeadRow.GetValueObject("VorgangsHandle", true));

            // Zahlungskondition
            Zkd = Converter.AsString(HeadRow.GetValueObject("Zkd", true));

            // Projekt is only taken for sales documents; purchase documents keep it null.
            if (IsVK)
            {
                // Projektname
                Projekt = Converter.AsString(HeadRow.GetValueObject("Projekt", true));
            }
            // The remaining values are optional, each converted from the header field whose
            // ObjectProperty matches the given name.
            Wkz = Converter.AsString(HeadRow.GetValueObject("Wkz", true));
            Fremdwaehrungskurs = Converter.AsDoubleOrNull(HeadRow.GetValueObject("Fremdwaehrungskurs", true));
            Aenderungsdatum = Converter.AsDateTimeOrNull(HeadRow.GetValueObject("Aenderungsdatum", true));
            Anlagebenutzer = Converter.AsString(HeadRow.GetValueObject("Anlagebenutzer", true));
            Druckprozess = Converter.AsIntegerOrNull(HeadRow.GetValueObject("Druckprozess", true));
            AbweichendesRechnungsKonto = Converter.AsString(HeadRow.GetValueObject("AbweichendesRechnungsKonto", true));
            Liefertermin = Converter.AsDateTimeOrNull(HeadRow.GetValueObject("Liefertermin", true));

            // Init reports true once the side is known, even when optional fields are absent.
            return true;
        }
    }
}
