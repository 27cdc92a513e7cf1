/*
 * Tests for the print functions of APIDataService and for printing after generation, from the API,
 * the batch job and the macro. Every request carries Token as its AuthToken. HostWithDocument
 * builds a host with sales document 1 and, unless bericht is null, a print process whose only
 * report is bericht. The renderer writes PDFs whose text names the report, its typed parameters
 * and the user. Tests read these files as text through Pdf and take printed copies out of the
 * printer's spool folder with TakeSpooled.
 */
using System;
using System.IO;
using DevExpress.Pdf;
using LordeTix.cyvaro.SageAPI;
using Sagede.ApplicationServer90.OfficeLine.Driver;
using Sagede.Core.Data;
using Sagede.Shared.RealTimeData.Common;
using Xunit;
using static LordeTix.Tests.ServiceTests;

namespace LordeTix.Tests
{
    public class PrintTests
    {
        /// <summary>
        /// The token is connection XML encrypted with ServiceTests.Encrypt; its user admin shows up
        /// in the PDFs as Benutzer.
        /// </summary>
        private static readonly string Token = Encrypt("<connectionDataSageAPI database='host' mandant='1' user='admin' password='geheim'/>");

        /// <summary>A host with the sales document 1 (VLS 1 of this year) and, if wanted, a standard print process for VLS.</summary>
        private static TestHost HostWithDocument(string bericht = "VKLieferschein.rpt")
        {
            // A bericht of null skips the print process tables. An empty string keeps the process
            // but gives it an empty report name, which the renderer rejects.
            var host = new TestHost();
            host.Sql($@"INSERT INTO KHKVKBelege (Mandant, Belegkennzeichen, Belegart, Belegjahr, Belegnummer, A0Konto) VALUES (1, 'VLS', 'Lieferschein', 2026, 17, 'D10000');
                CREATE TABLE ImportKopf (Nr INTEGER, Kunde TEXT); INSERT INTO ImportKopf VALUES (1, 'D20000');
                CREATE TABLE ImportPos (KopfNr INTEGER, Artikel TEXT, Menge REAL); INSERT INTO ImportPos VALUES (1, 'A2', 2);");
            if (bericht != null)
            {
                // Process 5 is tied to Belegkennzeichen VLS through KHKDruckprozesseBelegarten2
                // and has bericht as its only print document.
                host.Sql($@"INSERT INTO KHKDruckprozesse2 VALUES (5, 0, 4000, 'VK'); INSERT INTO KHKDruckprozesseBelegarten2 VALUES (5, 'VLS', 1);
                    INSERT INTO KHKDruckprozesseDruckbelege2 VALUES (1, 5, 1, '{bericht}', 0, 1, 1);");
            }
            return host;
        }

        private static DataContainer PrintRequest(string functionName, string parameter)
            => Request(functionName, parameter, ("AuthToken", Token));

        /// <summary>
        /// Checks the PDF header and returns the file as text so tests can search the renderer's
        /// lines; parentheses in them appear backslash-escaped, hence the escaped expected strings.
        /// </summary>
        private static string Pdf(string path)
        {
            string text = File.ReadAllText(path);
            Assert.StartsWith("%PDF-", text);
            return text;
        }

        /// <summary>The PDF spooled to a printer, taken out of its spool folder.</summary>
        private static string TakeSpooled(string printer, string file)
        {
            // Deleting the spooled file keeps a later test that prints under the same fixed name
            // from finding an old copy.
            string path = Path.Combine(PdfDocumentProcessor.SpoolFolder(printer), file);
            string pdf = Pdf(path);
            File.Delete(path);
            return pdf;
        }

        [Fact]
        public void Document_print_preview_returns_the_pdf_named_after_the_document()
        {
            using (var host = HostWithDocument())
            {
                // Preview and Print together return the preview file's path in APIResult and also
                // spool a copy to printer Buero.
                var result = Call(host, PrintRequest("SageAPIFunction.Belegdruck", $"BelID:=1;VK:=ja;Preview:=ja;Print:=ja;Printer:=Buero;Directory:={host.Folder}"));

                string file = (string)result.Data["APIResult"];
                // The file is named Belegart_Belegjahr-Belegnummer; backslashes become slashes so
                // GetFileName finds the name on any platform.
                Assert.Equal("Lieferschein_2026-17.pdf", Path.GetFileName(file.Replace('\\', '/')));
                Assert.Contains("Bericht: VKLieferschein.rpt", TakeSpooled("Buero", "Lieferschein_2026-17.pdf"));
                string pdf = Pdf(file);
                Assert.Contains("Bericht: VKLieferschein.rpt", pdf);
                Assert.Contains("BelegHandle \\(Integer\\) = 1", pdf);
                Assert.Contains("Benutzer: admin", pdf);
            }
        }

        [Fact]
        public void A_purchase_document_is_named_after_itself()
        {
            using (var host = HostWithDocument())
            {
                // Purchase document 1 shares BelID 1 with the sales document. Without VK:=ja the
                // purchase one is printed, named after its own Belegart, year and number, with the
                // report of process 6.
                host.Sql(@"INSERT INTO KHKEKBelege (Mandant, Belegkennzeichen, Belegart, Belegjahr, Belegnummer, A0Konto) VALUES (1, 'EBE', 'Bestellung', 2025, 4, 'K70000');
                    INSERT INTO KHKDruckprozesse2 VALUES (6, 1, 4100, 'EK'); INSERT INTO KHKDruckprozesseBelegarten2 VALUES (6, 'EBE', 1);
                    INSERT INTO KHKDruckprozesseDruckbelege2 VALUES (2, 6, 1, 'EKBestellung.rpt', 0, 1, 1);");
                var result = Call(host, PrintRequest("SageAPIFunction.Belegdruck", $"BelID:=1;Preview:=ja;Directory:={host.Folder}"));

                string file = (string)result.Data["APIResult"];
                Assert.Equal("Bestellung_2025-4.pdf", Path.GetFileName(file.Replace('\\', '/')));
                Assert.Contains("Bericht: EKBestellung.rpt", Pdf(file));
            }
        }

        [Fact]
        public void Generation_prints_the_new_document()
        {
            using (var host = HostWithDocument())
            {
                string config = Path.Combine(host.Folder, "config.xml");
                File.WriteAllText(config, @"<Beleggenerator><Belege Tabelle=""ImportKopf""><Feld Ziel=""Belegkennzeichen"" Standard=""VLS""/><Feld Ziel=""A0Konto"" Quelle=""Kunde""/><Feld Quelle=""Nr""/></Belege>
                    <Positionen Tabelle=""ImportPos""><Feld Quelle=""KopfNr"" Referenz=""Nr""/><Feld Ziel=""Artikelnummer"" Quelle=""Artikel""/><Feld Ziel=""Menge"" Quelle=""Menge""/></Positionen></Beleggenerator>");
                string name = Guid.NewGuid().ToString("N") + ".pdf";
                // Beleggenerierung reads the config from ConfigFile, generates document 2 from the
                // import tables and prints it under Filename; a random name keeps the spool file
                // apart from other tests.
                var result = Call(host, PrintRequest("SageAPIFunction.Beleggenerierung", $"ConfigFile:={config};Print:=ja;Printer:=Buero;Filename:={name};Directory:={host.Folder}"));

                Assert.True(result.Status == DataActionStatus.Succeeded, result.Message);
                Assert.Equal("2|D20000", host.Rows("SELECT BelID, A0Konto FROM KHKVKBelege WHERE BelID = 2"));
                // Without Preview no file path comes back.
                Assert.Null(result.Data["APIResult"]);
                Assert.Contains("BelegHandle \\(Integer\\) = 2", TakeSpooled("Buero", name));
            }
        }

        [Fact]
        public void Report_print_exports_the_typed_report_parameters()
        {
            using (var host = new TestHost())
            {
                string name = Guid.NewGuid().ToString("N");
                // Parameters prefixed rep_int_, rep_date_ and rep_bool_ reach the report with
                // those types and without the prefix, plain rep_ ones as String; ja becomes -1 for
                // the Boolean.
                var result = Call(host, PrintRequest("SageAPIFunction.Druck",
                    $"Filename:={name};Reportname:=Liste.rpt;Preview:=ja;Print:=ja;Printer:=Buero;rep_int_Anzahl:=7;rep_date_Stichtag:=2026-12-01;rep_bool_Alle:=ja;rep_Text:=abc"));

                string pdf = Pdf((string)result.Data["APIResult"]);
                Assert.Contains("Bericht: Liste.rpt", pdf);
                Assert.Contains("Anzahl \\(Int\\) = 7", pdf);
                Assert.Contains("Stichtag \\(Datetime\\) = 2026-12-01", pdf);
                Assert.Contains("Alle \\(Boolean\\) = -1", pdf);
                Assert.Contains("Text \\(String\\) = abc", pdf);
                // Filename has no extension here, and the spooled file gets .pdf appended.
                Assert.Contains("Bericht: Liste.rpt", TakeSpooled("Buero", name + ".pdf"));
            }
        }

        [Fact]
        public void Without_a_print_process_the_report_name_is_the_fallback()
        {
            using (var host = HostWithDocument(bericht: null))
            {
                // Without a print process, the result has no file and Message asks to inform the
                // administrator; with a Reportname, that report is used instead.
                var result = Call(host, PrintRequest("SageAPIFunction.Belegdruck", $"BelID:=1;VK:=ja;Preview:=ja;Directory:={host.Folder}"));
                Assert.Null(result.Data["APIResult"]);
                Assert.Equal("Kein Druckprozess gefunden. Bitte informieren Sie den Administrator.", result.Data["Message"]);

                result = Call(host, PrintRequest("SageAPIFunction.Belegdruck", $"BelID:=1;VK:=ja;Preview:=ja;Directory:={host.Folder};Reportname:=Ersatz.rpt"));
                Assert.Contains("Bericht: Ersatz.rpt", Pdf((string)result.Data["APIResult"]));
            }
        }

        [Theory]
        [InlineData("Reportname:=Liste.rpt", "Filename")]
        [InlineData("Filename:=x", "Reportname")]
        public void Report_print_needs_file_and_report_name(string parameter, string missing)
        {
            using (var host = new TestHost())
            {
                // Filename and Reportname are both required; a missing one gives ServerError with
                // a message naming it.
                var result = Call(host, PrintRequest("SageAPIFunction.Druck", parameter));
                Assert.Equal(DataActionStatus.ServerError, result.Status);
                Assert.Contains(missing, result.Message);
            }
        }

        [Fact]
        public void A_renderer_error_reaches_the_caller()
        {
            using (var host = HostWithDocument(bericht: ""))
            {
                // The empty report name makes the renderer fail, and its text becomes the message
                // of a ServerError result.
                var result = Call(host, PrintRequest("SageAPIFunction.Belegdruck", $"BelID:=1;VK:=ja;Preview:=ja;Directory:={host.Folder}"));
                Assert.Equal(DataActionStatus.ServerError, result.Status);
                Assert.Equal("Kein Bericht angegeben", result.Message);
            }
        }

        [Fact]
        public void Batch_job_preview_returns_the_generated_pdf()
        {
            using (var host = HostWithDocument())
            {
                // AuthToken is added to the Variables set that BatchRequest already fills with
                // Text.
                var request = BatchRequest("LordeTix.Beleggenerator", BatchConfig, $"Preview:=ja;Print:=ja;Printer:=Buero;Directory:={host.Folder}");
                ((DataContainerSet)request.Children["Variables"]).Add(new DataContainer { ["Name"] = "AuthToken", ["Value"] = Token });
                var result = host.Service<BatchpadDataService>().Create(new DataActionRequest<DataContainer> { Data = request });

                // GeneriertesPDF comes back as a quoted path with doubled backslashes, so it is
                // unquoted and unescaped before reading. The name is Belegkennzeichen, year and
                // number of the first new document, BelID 2, whose number 18 follows the seeded
                // 17.
                string pdf = ResultVariable(result.Data, "GeneriertesPDF");
                Assert.EndsWith("VLS_2026-18.pdf\"", pdf);
                Assert.Contains("BelegHandle \\(Integer\\) = 2", Pdf(pdf.Trim('"').Replace(@"\\", @"\")));
                Assert.Contains("BelegHandle \\(Integer\\) = 2", TakeSpooled("Buero", "VLS_2026-18.pdf"));
            }
        }

        [Fact]
        public void Macro_prints_a_document_when_preview_is_false()
        {
            using (var host = HostWithDocument())
            {
                string name = Guid.NewGuid().ToString("N") + ".pdf";
                // PrintRequest with a null function name builds the macro's record with the
                // parameters and the AuthToken variable; the function comes from _FunctionName.
                var record = PrintRequest(null, $"BelID:=1;VK:=ja;Preview:=false;Printer:=Buero;Filename:={name};Directory:={host.Folder}");
                var parameters = new NamedParameters { new NamedParameter("_FunctionName", "SageAPIFunction.Belegdruck") };
                host.RunMacro(new MacroSageAPI(), parameters, record, out bool cancel, out string message);

                Assert.False(cancel, message);
                // Preview:=false still writes the PDF and puts its path into the record's
                // APIResult, and the document is spooled under Filename.
                Assert.Contains("Bericht: VKLieferschein.rpt", Pdf((string)record["APIResult"]));
                Assert.Contains("Bericht: VKLieferschein.rpt", TakeSpooled("Buero", name));
            }
        }
    }
}
