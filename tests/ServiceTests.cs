/*
 * Tests for APIDataService, BatchpadDataService, BlobDataService and the SageAPI macro. The static
 * helpers are shared with PrintTests. Request puts a function name, a parameter string and
 * Name/Value variables into a DataContainer, Call sends it to APIDataService, and Variable and
 * ResultVariable read values back. Parameter strings are name:=value pairs joined by semicolons,
 * and variable values are given as text, strings in double quotes and numbers bare. Encrypt makes
 * the AuthToken and encrypted variables that the batch and print tests send.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using LordeTix.cyvaro.SageAPI;
using Sagede.ApplicationServer90.OfficeLine.Driver;
using Sagede.Core.Data;
using Sagede.Shared.RealTimeData.Common;
using Xunit;

namespace LordeTix.Tests
{
    public class ServiceTests
    {
        /// <summary>
        /// Variables go into the child set named Variablen in the order given, each value as
        /// written.
        /// </summary>
        internal static DataContainer Request(string functionName, string parameter, params (string Name, string Value)[] variablen)
        {
            var request = new DataContainer { ["FunctionName"] = functionName, ["Parameter"] = parameter };
            var set = new DataContainerSet();
            foreach (var (name, value) in variablen) set.Add(new DataContainer { ["Name"] = name, ["Value"] = value });
            request.SetChild("Variablen", set);
            return request;
        }

        internal static DataActionResult<DataContainer> Call(TestHost host, DataContainer request)
            => host.Service<APIDataService>().Create(new DataActionRequest<DataContainer> { Data = request });

        /// <summary>
        /// Gives null when the result has no variable of that name.
        /// </summary>
        internal static string Variable(DataActionResult<DataContainer> result, string name) => new ServerPluginItem(result.Data).GetVariable(name)?.Value;

        /// <summary>Encrypts as the caller of the plug-in does (the AuthToken protocol of JSONHelper.Decrypt).</summary>
        internal static string Encrypt(string text)
        {
            // AES from Aes.Create with its default CBC mode and PKCS7 padding. The key is the 32
            // UTF-32 bytes of an 8-character text, making it an AES-256 key, and the IV is 16
            // UTF-8 bytes. The cipher text is returned as Base64.
            using (var aes = Aes.Create())
            using (var encryptor = aes.CreateEncryptor(Encoding.UTF32.GetBytes("KEYHOLDR"), Encoding.UTF8.GetBytes("IV_PLACEHOLDER16")))
            {
                var bytes = Encoding.UTF8.GetBytes(text);
                return Convert.ToBase64String(encryptor.TransformFinalBlock(bytes, 0, bytes.Length));
            }
        }

        private static TestHost HostWithNotes()
        {
            var host = new TestHost();
            // ID is AUTOINCREMENT, so the two seed rows get 1 and 2 and the next insert gets 3;
            // TAN and Datum start NULL.
            host.Sql("CREATE TABLE Notiz (ID INTEGER PRIMARY KEY AUTOINCREMENT, TAN INTEGER, Kto TEXT, Text TEXT, Datum TEXT); INSERT INTO Notiz (Kto, Text) VALUES ('D10000', 'alt'), ('D20000', 'alt');");
            return host;
        }

        [Fact]
        public void Update_changes_the_row_picked_by_the_key_fields()
        {
            using (var host = HostWithNotes())
            {
                // Values may be quoted or bare in the parameter string. KeyFields Kto picks the
                // D20000 row, which gets Text neu. IgnoreFields leaves Datum unwritten, as the
                // next check shows for D20000.
                var result = Call(host, Request("SageAPI.Update", "Table:=\"Notiz\";KeyFields:=\"Kto\";IgnoreFields:=Datum", ("Kto", "\"D20000\""), ("Text", "\"neu\""), ("Datum", "\"2026-01-01\"")));
                Assert.True(result.Status == DataActionStatus.Succeeded, result.Message);
                Assert.Equal("D10000|alt|;D20000|neu|", host.Rows("SELECT Kto, Text, TAN FROM Notiz ORDER BY ID"));

                // UpdateFields restricts the written fields.
                Call(host, Request("SageAPI.Update", "Table:=Notiz;KeyFields:=Kto;UpdateFields:=Datum", ("Kto", "\"D10000\""), ("Text", "\"x\""), ("Datum", "\"2026-02-02\"")));
                Assert.Equal("D10000|alt|2026-02-02;D20000|neu|", host.Rows("SELECT Kto, Text, Datum FROM Notiz ORDER BY ID"));

                // A null value writes NULL.
                using (var context = new Context(host.Mandant))
                {
                    // Calls DBHelper.Update directly with a dictionary whose Datum is null; the
                    // D10000 row then holds NULL there.
                    new DBHelper(context).Update("Notiz", new List<string> { "Kto" }, null, null, new Dictionary<string, object> { ["Kto"] = "D10000", ["Datum"] = null });
                }
                Assert.Equal("1", host.Rows("SELECT COUNT(*) FROM Notiz WHERE Datum IS NULL AND Kto = 'D10000'"));
            }
        }

        [Fact]
        public void Insert_returns_the_new_identity_and_tan()
        {
            using (var host = HostWithNotes())
            {
                // AutoIDField and TanField name the ID and TAN columns in lower case. The new row
                // gets ID 3 and TAN 1, and both are written back into the ID and TAN variables.
                var result = Call(host, Request("SageAPI.Insert", "Table:=Notiz;AutoIDField:=id;TanField:=tan", ("ID", "0"), ("TAN", "0"), ("Text", "\"neu\"")));
                Assert.True(result.Status == DataActionStatus.Succeeded, result.Message);
                Assert.Equal("3", Variable(result, "ID"));
                Assert.Equal("1", Variable(result, "TAN"));
                Assert.Equal("3|1|neu", host.Rows("SELECT ID, TAN, Text FROM Notiz WHERE ID = 3"));
            }
        }

        [Fact]
        public void Price_lookup_fills_price_total_and_discount()
        {
            using (var host = new TestHost())
            {
                // Each result mapping names the variable to fill, bare or as [$Field:Summe]. A1
                // for D10000 at Menge 4 gives Einzelpreis 2.5, Gesamtpreis 4 × 2.5 = 10.0 and
                // Rabatt 5.
                var request = Request("SageAPIFunction.Preisermittlung", "Einzelpreis:=Einzelpreis;Gesamtpreis:=[$Field:Summe];Rabatt:=Rabatt",
                    ("Artikelnummer", "\"A1\""), ("AuspraegungID", "0"), ("Kto", "\"D10000\""), ("Belegdatum", "\"2026-12-13\""), ("Menge", "4"),
                    ("Einzelpreis", "0"), ("Summe", "0"), ("Rabatt", "0"));
                var result = Call(host, request);
                Assert.Equal(new[] { "2.5", "10.0", "5" }, new[] { Variable(result, "Einzelpreis"), Variable(result, "Summe"), Variable(result, "Rabatt") });

                // Purchase prices with VK:=nein; a result field missing from the variables fails.
                request = Request("SageAPIFunction.Preisermittlung", "VK:=nein;Einzelpreis:=Einzelpreis;Gesamtpreis:=Summe;Rabatt:=Rabatt",
                    ("Artikelnummer", "\"A1\""), ("AuspraegungID", "0"), ("Kto", "\"K70000\""), ("Belegdatum", "\"2026-12-13\""), ("Menge", "2"), ("Einzelpreis", "0"), ("Summe", "0"), ("Rabatt", "0"));
                // K70000 at Menge 2 gives 1.25, 2 × 1.25 = 2.50 and Rabatt 3.
                result = Call(host, request);
                Assert.Equal(new[] { "1.25", "2.50", "3" }, new[] { Variable(result, "Einzelpreis"), Variable(result, "Summe"), Variable(result, "Rabatt") });

                // No Rabatt variable is sent, so the Rabatt:=Rabatt mapping fails the whole call.
                result = Call(host, Request("SageAPIFunction.Preisermittlung", "Einzelpreis:=Einzelpreis;Gesamtpreis:=Summe;Rabatt:=Rabatt",
                    ("Artikelnummer", "\"A1\""), ("AuspraegungID", "0"), ("Kto", "\"D10000\""), ("Belegdatum", "\"2026-12-13\""), ("Menge", "1"), ("Einzelpreis", "0"), ("Summe", "0")));
                Assert.Equal(DataActionStatus.ServerError, result.Status);
                Assert.Equal("Feld Rabatt not exists", result.Message);
            }
        }

        [Fact]
        public void An_external_plugin_is_loaded_by_name()
        {
            using (var host = new TestHost())
            {
                var request = Request("Frage", "p=1", ("Frage", "Wer"));
                // PlugInName picks the plug-in, here Plugin. The request's Message is kept, and
                // the plug-in's message follows on a new line.
                request["PlugInName"] = "LordeTix.Tests";
                request["Message"] = "Anfrage";
                var result = Call(host, request);

                Assert.True(result.Status == DataActionStatus.Succeeded, result.Message);
                Assert.Equal("Frage(p=1) für Mandant 1", result.Data["APIResult"]);
                Assert.Equal("Anfrage" + Environment.NewLine + "vom Plugin", result.Data["Message"]);
                Assert.Equal("Wer!", Variable(result, "Antwort"));

                // Plugin returns false for Fehler, and the service turns that into ServerError.
                request["FunctionName"] = "Fehler";
                Assert.Equal(DataActionStatus.ServerError, Call(host, request).Status);
            }
        }

        [Fact]
        public void Each_service_answers_get_template_with_a_blank_entity()
        {
            using (var host = new TestHost())
            {
                var request = new DataActionRequest();
                // Each GetTemplate returns its entity with the key field set to an empty string.
                Assert.Equal(string.Empty, host.Service<APIDataService>().GetTemplate(request).Data["FunctionName"]);
                Assert.Equal(string.Empty, host.Service<BatchpadDataService>().GetTemplate(request).Data["Service"]);
                Assert.Equal(string.Empty, host.Service<BlobDataService>().GetTemplate(request).Data["FileName"]);
            }
        }

        [Fact]
        public void An_unknown_function_without_plugin_does_nothing()
        {
            using (var host = new TestHost())
            {
                // SageAPI.Delete with no PlugInName succeeds with no APIResult, and KHKArtikel
                // keeps its two seed rows.
                var result = Call(host, Request("SageAPI.Delete", "Table:=KHKArtikel"));
                Assert.True(result.Status == DataActionStatus.Succeeded, result.Message);
                Assert.Null(result.Data["APIResult"]);
                Assert.Equal("2", host.Rows("SELECT COUNT(*) FROM KHKArtikel"));
            }
        }

        /// <summary>
        /// Kopf holds two heads and Pos one line for each. Each table becomes JSON through
        /// JSONHelper and is Base64-encoded under its table name. Text is a quoted string value,
        /// encrypted like an AuthToken.
        /// </summary>
        internal static DataContainer BatchRequest(string service, string config, string args)
        {
            var kopf = new DataTable("Kopf");
            kopf.Columns.Add("Nr", typeof(int));
            kopf.Columns.Add("Kunde", typeof(string));
            kopf.Rows.Add(1, "D10000");
            kopf.Rows.Add(2, "D20000");
            var pos = new DataTable("Pos");
            pos.Columns.Add("KopfNr", typeof(int));
            pos.Columns.Add("Artikel", typeof(string));
            pos.Columns.Add("Menge", typeof(decimal));
            pos.Rows.Add(1, "A1", 2m);
            pos.Rows.Add(2, "A2", 3m);
            var data = new DataContainerSet();
            foreach (var table in new[] { kopf, pos })
            {
                data.Add(new DataContainer { ["Name"] = table.TableName, ["Value"] = JSONHelper.ConvertDataTableToJson(table).Base64Encode() });
            }
            var request = new DataContainer { ["Service"] = service, ["Config"] = config, ["Args"] = args };
            request.SetChild("Data", data);
            request.SetChild("Variables", new DataContainerSet { new DataContainer { ["Name"] = "Text", ["Value"] = Encrypt("\"Batch\"") } });
            return request;
        }

        /// <summary>
        /// No Belege or Positionen names a Tabelle, so rows come from the request's data tables;
        /// ${Variable.Text} becomes the decrypted Batch as Kopftext.
        /// </summary>
        internal const string BatchConfig = @"<Beleggenerator><Belege><Feld Ziel=""Belegkennzeichen"" Standard=""VLS""/><Feld Ziel=""A0Konto"" Quelle=""Kunde""/><Feld Quelle=""Nr""/>
            <Feld Ziel=""Kopftext"" Standard=""${Variable.Text}""/></Belege><Positionen><Feld Quelle=""KopfNr"" Referenz=""Nr""/><Feld Ziel=""Artikelnummer"" Quelle=""Artikel""/><Feld Ziel=""Menge"" Quelle=""Menge""/></Positionen></Beleggenerator>";

        internal static string ResultVariable(DataContainer item, string name) => new BatchpadPluginItem(item).GetResultVariable(name)?.Value;

        [Fact]
        public void Batch_job_generates_documents_from_its_data_tables()
        {
            using (var host = new TestHost())
            {
                var result = host.Service<BatchpadDataService>().Create(new DataActionRequest<DataContainer> { Data = BatchRequest("LordeTix.Beleggenerator", BatchConfig, "") });

                Assert.True(result.Status == DataActionStatus.Succeeded, result.Message);
                // Executed and Success are both set when the named service runs.
                Assert.True((bool)result.Data["Executed"] && (bool)result.Data["Success"]);
                // Batch results join BelIDs and Belegnummern with commas inside quotes, unlike the
                // macro's semicolons.
                Assert.Equal(new[] { "2", "\"1,2\"", "\"1,2\"" }, new[] { ResultVariable(result.Data, "GenerierteBelege"), ResultVariable(result.Data, "GenerierteBelID"), ResultVariable(result.Data, "GenerierteBelegnummer") });
                Assert.Equal("D10000|Batch|A1|2;D20000|Batch|A2|3", host.Rows("SELECT A0Konto, Kopftext, Artikelnummer, Menge FROM KHKVKBelege JOIN KHKVKBelegePositionen USING (BelID) ORDER BY BelID"));
            }
        }

        [Fact]
        public void An_unknown_batch_service_is_not_executed()
        {
            using (var host = new TestHost())
            {
                // An unhandled service name still gives Succeeded, but Executed is false and no
                // document is written.
                var result = host.Service<BatchpadDataService>().Create(new DataActionRequest<DataContainer> { Data = BatchRequest("Anderer.Dienst", BatchConfig, "") });
                Assert.True(result.Status == DataActionStatus.Succeeded, result.Message);
                Assert.False((bool)result.Data["Executed"]);
                Assert.Equal("0", host.Rows("SELECT COUNT(*) FROM KHKVKBelege"));
            }
        }

        private static DataActionResult<DataContainer> Upload(TestHost host, string fileName, byte[] data)
            => host.Service<BlobDataService>().Create(new DataActionRequest<DataContainer> { Data = new DataContainer { ["FileName"] = fileName.Base64Encode(), ["BlobData"] = Convert.ToBase64String(data) } });

        /// <summary>
        /// The key is the file path, optionally followed by |size limit and |compress flag, as the
        /// tests below use.
        /// </summary>
        private static DataActionResult<DataContainer> Download(TestHost host, string key) => host.Service<BlobDataService>().GetItem(new DataActionRequest { Key = key });

        [Fact]
        public void Upload_writes_the_file_and_download_returns_it()
        {
            using (var host = new TestHost())
            {
                string file = Path.Combine(host.Folder, "ablage", "a.txt");
                Assert.Equal(DataActionStatus.Succeeded, Upload(host, file, Encoding.UTF8.GetBytes("Inhalt")).Status);
                Assert.Equal("Inhalt", File.ReadAllText(file));

                var result = Download(host, file);
                Assert.True(result.Status == DataActionStatus.Succeeded, result.Message);
                Assert.Equal("Inhalt", Encoding.UTF8.GetString(Convert.FromBase64String((string)result.Data["BlobData"])));

                // A name without a folder lands in the blob folder, by default the temp folder.
                string bare = Guid.NewGuid().ToString("N") + ".txt";
                Assert.Equal(DataActionStatus.Succeeded, Upload(host, bare, new byte[1]).Status);
                Assert.True(File.Exists(Path.Combine(Path.GetTempPath(), bare)));
                File.Delete(Path.Combine(Path.GetTempPath(), bare));
            }
        }

        [Fact]
        public void Download_past_its_size_limit_gives_the_placeholder()
        {
            using (var host = new TestHost())
            {
                string file = Path.Combine(host.Folder, "gross.bin");
                File.WriteAllBytes(file, new byte[1024 * 1024 + 1]);
                // The limit 1 is in MiB: 1024 × 1024 + 1 bytes exceed it and the maxsize.jpg JPEG
                // placeholder comes back, while exactly 1024 × 1024 bytes still return the file.
                var result = Download(host, file + "|1");
                Assert.Equal("maxsize.jpg", result.Data["FileName"]);
                using (var image = Image.FromStream(new MemoryStream(Convert.FromBase64String((string)result.Data["BlobData"]))))
                {
                    Assert.Equal(ImageFormat.Jpeg, image.RawFormat);
                }

                File.WriteAllBytes(file, new byte[1024 * 1024]);
                Assert.Equal(1024 * 1024, Convert.FromBase64String((string)Download(host, file + "|1").Data["BlobData"]).Length);
            }
        }

        [Fact]
        public void Upload_and_download_errors()
        {
            using (var host = new TestHost())
            {
                // An empty file name fails validation, and a path to a missing file gives
                // NotFound.
                Assert.Equal(DataActionStatus.ValidationFailed, Upload(host, "", new byte[1]).Status);
                Assert.Equal(DataActionStatus.NotFound, Download(host, Path.Combine(host.Folder, "fehlt.txt")).Status);

                // Files outside the blob folder (by default the temp folder) are neither written nor read:
                // the framework's own library lies outside it wherever the checkout lies.
                string outside = typeof(object).Assembly.Location;
                string beside = Path.Combine(Path.GetDirectoryName(outside), Guid.NewGuid().ToString("N") + ".txt");
                Assert.Equal(DataActionStatus.ValidationFailed, Upload(host, beside, new byte[1]).Status);
                Assert.False(File.Exists(beside));
                Assert.Equal(DataActionStatus.NotFound, Download(host, outside).Status);
            }
        }

        [Fact]
        public void A_negative_size_limit_gives_a_free_file_name()
        {
            using (var host = new TestHost())
            {
                string file = Path.Combine(host.Folder, "a.txt");
                // Limit -1 returns a file name, not content. While a.txt is missing it is the
                // cleaned path itself; once it exists, the name gets _ and 14 digits before the
                // extension, in the same folder.
                Assert.Equal(file.CleanPath(), Download(host, file + "|-1").Data["FileName"]);
                File.WriteAllText(file, "x");
                string free = (string)Download(host, file + "|-1").Data["FileName"];
                Assert.Matches(@"\\a_\d{14}\.txt$", free);
                Assert.StartsWith(host.Folder.CleanPath(), free);
            }
        }

        [Fact]
        public void A_compressed_download_of_an_image_is_a_thumbnail()
        {
            using (var host = new TestHost())
            {
                string file = Path.Combine(host.Folder, "bild.png");
                using (var bitmap = new Bitmap(300, 200)) bitmap.Save(file, ImageFormat.Png);
                // Limit 0 with compress true turns the 300 × 200 bitmap into an 80 × 80 image.
                var result = Download(host, file + "|0|true");
                using (var image = Image.FromStream(new MemoryStream(Convert.FromBase64String((string)result.Data["BlobData"]))))
                {
                    Assert.Equal(new Size(80, 80), image.Size);
                }
            }
        }

        [Fact]
        public void Macro_inserts_from_parameter1_into_the_record()
        {
            using (var host = HostWithNotes())
            {
                var record = Request(null, null, ("ID", "0"), ("TAN", "0"), ("Text", "\"aus Makro\""));
                // _Parameter1 holds the function name and its parameters in one string, and the
                // record's variables supply the values; the new ID is written back into the
                // record.
                var parameters = new NamedParameters { new NamedParameter("_Parameter1", "FunctionName:=SageAPI.Insert;Table:=Notiz;AutoIDField:=ID;TanField:=TAN") };
                host.RunMacro(new MacroSageAPI(), parameters, record, out bool cancel, out string message);

                Assert.False(cancel, message);
                Assert.Equal("3|1|aus Makro", host.Rows("SELECT ID, TAN, Text FROM Notiz WHERE ID = 3"));
                Assert.Equal("3", new ServerPluginItem(record).GetVariable("ID").Value);

                // Here the parameters come as separate underscore parameters; Update on a missing
                // table cancels the macro with the database's error text.
                parameters = new NamedParameters { new NamedParameter("_FunctionName", "SageAPI.Update"), new NamedParameter("_Table", "Fehlt"), new NamedParameter("_KeyFields", "ID") };
                host.RunMacro(new MacroSageAPI(), parameters, record, out cancel, out message);
                Assert.True(cancel);
                Assert.Contains("no such table: Fehlt", message);
            }
        }
    }
}
