/*
 * Exports to PDF the reports set up for a document identified by BelID. Print finds that
 * document's standard print-process reports and falls back to a given report name if there are
 * none. For each report it builds a file name from the document's Belegart and number, adds the
 * report parameters to the inherited named-parameter list and calls the base class's Print
 * overload. ReportDataByBelID and BelegLookup read from the VK or EK tables, chosen by the
 * erfassungsart value.
 */
using Sagede.OfficeLine.Data;
using Sagede.OfficeLine.Wawi.Tools;
using Sagede.Shared.RealTimeData.Common;
using System.Collections.Generic;

namespace LordeTix.cyvaro.SageAPI;
internal class BelegPrinthelper : PrintHelper
{
    public BelegPrinthelper(Context context, string authToken) : base(context, authToken) { }

    /// <summary>
    /// Appends one full parameter set to the inherited _namedParameters list, and nothing here
    /// removes earlier entries. Each boolean becomes "-1" for true and "0" for false. $Caption and
    /// $AccessCaption both get reportBezeichnung. NoSelection and rpConnId are fixed, and rpCountry
    /// comes from the current mandant.
    /// </summary>
    private void GetReportNamedParameter(int belegHandle, string sprache, string reportBezeichnung, short erfassungsart, string variante, bool istKopie, bool istInfodruck, bool istArchivdruck, int aenderungsNr, bool istSchlussrechnungInErfassung)
    {
        _namedParameters.Add(new NamedParameter { Name = "BelegHandle", DataType = Sagede.Shared.RealTimeData.Common.Enumerations.DataTypeSimple.Integer, Value = belegHandle.ToString() });
        _namedParameters.Add(new NamedParameter { Name = "Erfassungsart", DataType = Sagede.Shared.RealTimeData.Common.Enumerations.DataTypeSimple.Integer, Value = erfassungsart.ToString() });
        _namedParameters.Add(new NamedParameter { Name = "Variante", DataType = Sagede.Shared.RealTimeData.Common.Enumerations.DataTypeSimple.String, Value = variante });
        _namedParameters.Add(new NamedParameter { Name = "$AccessCaption", DataType = Sagede.Shared.RealTimeData.Common.Enumerations.DataTypeSimple.String, Value = reportBezeichnung });
        _namedParameters.Add(new NamedParameter { Name = "$Caption", DataType = Sagede.Shared.RealTimeData.Common.Enumerations.DataTypeSimple.String, Value = reportBezeichnung });
        _namedParameters.Add(new NamedParameter { Name = "$Language", DataType = Sagede.Shared.RealTimeData.Common.Enumerations.DataTypeSimple.String, Value = sprache });
        _namedParameters.Add(new NamedParameter { Name = "rpKopieText", DataType = Sagede.Shared.RealTimeData.Common.Enumerations.DataTypeSimple.Integer, Value = istKopie ? "-1" : "0" });
        _namedParameters.Add(new NamedParameter { Name = "Infodruck", DataType = Sagede.Shared.RealTimeData.Common.Enumerations.DataTypeSimple.Integer, Value = istInfodruck ? "-1" : "0" });
        _namedParameters.Add(new NamedParameter { Name = "Archivdruck", DataType = Sagede.Shared.RealTimeData.Common.Enumerations.DataTypeSimple.Integer, Value = istArchivdruck ? "-1" : "0" });
        _namedParameters.Add(new NamedParameter { Name = "AenderungsNr", DataType = Sagede.Shared.RealTimeData.Common.Enumerations.DataTypeSimple.Integer, Value = aenderungsNr.ToString() });
        _namedParameters.Add(new NamedParameter { Name = "NoSelection", DataType = Sagede.Shared.RealTimeData.Common.Enumerations.DataTypeSimple.Integer, Value = "-1" });
        _namedParameters.Add(new NamedParameter { Name = "rpConnId", DataType = Sagede.Shared.RealTimeData.Common.Enumerations.DataTypeSimple.Integer, Value = "0" });
        _namedParameters.Add(new NamedParameter { Name = "rpCountry", DataType = Sagede.Shared.RealTimeData.Common.Enumerations.DataTypeSimple.Integer, Value = SageMandant.CountryId.ToString() });
        _namedParameters.Add(new NamedParameter { Name = "VKIstSchlussrechnungInErfassung", DataType = Sagede.Shared.RealTimeData.Common.Enumerations.DataTypeSimple.Integer, Value = istSchlussrechnungInErfassung ? "-1" : "0" });
    }

    /// <summary>
    /// Returns true only when at least one report was found and all of them printed. generatedFiles
    /// stays null when no report is found; otherwise it holds the files of the reports printed
    /// before any failure. A non-blank reportFile is used as the file name for every report.
    /// </summary>
    public bool Print(int belId, int erfassungsArt, out List<string> generatedFiles, string reportFile = null, string directory = null, string reportName = null)
    {
        bool success = false;
        generatedFiles = null;
        List<string> reports = ReportDataByBelID(belId, erfassungsArt);
        // The caller's reportName is used only when the database lists no report for this
        // document.
        if (reports.Count == 0 && !string.IsNullOrWhiteSpace(reportName))
        {
            reports = new List<string> { reportName };
        }
        TraceLog.LogVerbose($"Reports found {reports.Count}");
        if (reports.Count == 0)
        {
            // The message is left on the shared Context so the caller can show why nothing was
            // printed.
            Context.ErrorMessage = "Kein Druckprozess gefunden. Bitte informieren Sie den Administrator.";
            return false;
        }
        generatedFiles = new List<string>();
        foreach (var report in reports)
        {
            TraceLog.LogVerbose("Printing Report " + report);
            string file = reportFile;
            if (string.IsNullOrWhiteSpace(file))
            {
                string eBelegArt = BelegLookup(belId, "Belegart", erfassungsArt);
                // The column argument is an SQL expression, so this returns Belegjahr and
                // Belegnummer joined by a dash, giving file names such as
                // "<Belegart>_<Jahr>-<Nummer>.pdf".
                string eBelegNr = BelegLookup(belId, "CAST(Belegjahr as VARCHAR(4))+ '-' + CAST(Belegnummer as varchar(50))", erfassungsArt);
                file = $"{eBelegArt}_{eBelegNr}.pdf";
                // With several reports each file gets the report name as a prefix, so report R
                // gives "R_<Belegart>_<Jahr>-<Nummer>.pdf" and no two reports write the same file
                // name.
                if (reports.Count > 1) file = $"{report}_{file}";
            }
            string path = GetExportPath(file, directory);
            string eFilename = System.IO.Path.GetFileName(path);
            // Takes the text from index 5 up to the first dot. For example, "VKRe_Standard.rpt"
            // has its dot at 13, so Substring(5, 8) gives "Standard". With no dot, or a dot at
            // index 5 or earlier, the whole name is used.
            string eReportendBezeichnung = report.IndexOf('.') - 5 > 0 ? report.Substring(5, report.IndexOf('.') - 5) : report;
            // The language is fixed to "de" and the exported file name serves as caption. The
            // copy, info and archive flags are off and the change number is 0.
            GetReportNamedParameter(belId, "de", eFilename, (short)erfassungsArt, eReportendBezeichnung, false, false, false, 0, false);
            string reportFilename = null;
            success = Print(out reportFilename, path, report);
            // The first failure ends the loop, so later reports are not printed and success stays
            // false.
            if (!success)
                break;
            generatedFiles.Add(reportFilename);
        }

        return success;
    }


    private List<string> ReportDataByBelID(int belId, int erfassungsTyp)
    {
        // Only standard print setups match, for this mandant or mandant 0. VKLieferung selects the VK
        // document table and any other value selects EK. Druckindex sets the print order.
        string sql = string.Format(@"
            SELECT DB.BerichtName FROM KHKDruckprozesse2 D 
            INNER JOIN KHKDruckprozesseBelegarten2 B ON D.[TAN] = B.DruckprozessTAN 
            INNER JOIN KHKDruckprozesseDruckbelege2 DB ON DB.DruckprozessTAN = B.DruckprozessTAN 
            WHERE IsNull(B.IstStandard, 0) <> 0 
            AND D.Typ = {0} 
            AND D.Mandant IN ({1}, 0) 
            AND Belegkennzeichen = (SELECT TOP 1 Belegkennzeichen FROM KHK{2}Belege WHERE BelID = {3} AND Mandant = {4}) 
            ORDER BY B.Belegkennzeichen, DB.Druckindex", erfassungsTyp, SageMandantID, (erfassungsTyp == (int)Erfassungsart.VKLieferung) ? "VK" : "EK", belId, SageMandantID);
        List<string> reportList = [];
        // A null reader leaves the list empty, and Print then falls back to reportName or fails.
        using (var reader = SageMandant.MainDevice.ConnectionAdoNet.ExecuteReader(sql))
        {
            if (reader is not null)
            {
                while (reader.Read())
                {
                    reportList.Add(reader.GetString("BerichtName"));
                }
                reader.Close();
            }
        }
        return reportList;
    }

    private string BelegLookup(int belId, string spalte, int erfassungsArt)
    {
        // Reads one value of the given column or SQL expression for this BelID and mandant.
        // VKLieferung selects KHKVKBelege and any other value selects KHKEKBelege.
        return SageMandant.MainDevice.ConnectionAdoNet.Lookup.GetString(spalte, (erfassungsArt == (int)Erfassungsart.VKLieferung) ? "KHKVKBelege" : "KHKEKBelege", $"BelID = {belId} AND Mandant = {SageMandantID}");
    }
}
