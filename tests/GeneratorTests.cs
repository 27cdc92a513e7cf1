/*
 * Tests for BelegGenerator, which turns head rows and line rows into sales or purchase documents
 * and their lines. The rows come from database tables named in an XML config or from passed
 * DataTables. Each test seeds a TestHost database through HostWithImport or its own SQL, builds a
 * config with Config and runs one or more generations through Generate. It then checks the host's
 * document tables, the import tables or the passed DataTables. Later Generate calls on the same
 * host see the documents of earlier calls, so later assertions filter on BelID or count on top of
 * them.
 */
using System;
using System.Data;
using System.IO;
using LordeTix.Beleggenerator;
using Sagede.Core.Data;
using Sagede.Shared.RealTimeData.Common;
using Xunit;

namespace LordeTix.Tests
{
    public class GeneratorTests
    {
        /// <summary>
        /// Default line mapping: lines come from ImportPos, and KopfNr links each line to the head
        /// whose Nr has the same value, so in the default import head 1 gets two lines and head 2
        /// gets one. Einzelpreis is taken from Preis, and a NULL Preis leaves the price to the
        /// generator.
        /// </summary>
        private const string Positionen = @"<Positionen Tabelle=""ImportPos""><Feld Quelle=""KopfNr"" BelegeTabellenFeld=""Nr""/><Feld Ziel=""Artikelnummer"" Quelle=""Artikel""/>
            <Feld Ziel=""Menge"" Quelle=""Menge""/><Feld Ziel=""Einzelpreis"" Quelle=""Preis""/></Positionen>";

        /// <summary>
        /// belegeFelder is appended inside Belege, root becomes attributes of the Beleggenerator
        /// element, and positionen replaces the whole Positionen node. Belegkennzeichen comes from
        /// BK with VLS as Standard, so heads whose BK is NULL become VLS documents. The Feld for Nr
        /// has no Ziel; Nr is the column that BelegeTabellenFeld, Referenz and ${BelegeTabelle.Nr}
        /// refer to.
        /// </summary>
        private static string Config(string belegeFelder, string root = "", string positionen = Positionen)
            => $@"<Beleggenerator {root}><Belege Tabelle=""ImportKopf""><Feld Ziel=""Belegkennzeichen"" Quelle=""BK"" Standard=""VLS""/><Feld Ziel=""A0Konto"" Quelle=""Kunde""/>
                <Feld Quelle=""Nr""/>{belegeFelder}</Belege>{positionen}</Beleggenerator>";

        /// <summary>
        /// kopf and pos are spliced verbatim into the VALUES clauses, so callers pass SQL tuples.
        /// Only Nr and Kunde, and KopfNr, Artikel, Menge and Preis are filled; BK, BelID, Info and
        /// the batch, expiry, serial and place columns stay NULL until a test updates them.
        /// </summary>
        private static TestHost HostWithImport(string kopf = "(1, 'D10000'), (2, 'D20000')", string pos = "(1, 'A1', 4, 2.75), (1, 'A2', 10, NULL), (2, 'A1', 1, NULL)")
        {
            var host = new TestHost();
            host.Sql($@"CREATE TABLE ImportKopf (Nr INTEGER, Kunde TEXT, BK TEXT, BelID INTEGER, Info TEXT); INSERT INTO ImportKopf (Nr, Kunde) VALUES {kopf};
                CREATE TABLE ImportPos (KopfNr INTEGER, Artikel TEXT, Menge REAL, Preis REAL, Charge TEXT, Verfall TEXT, Serie TEXT, Platz INTEGER); INSERT INTO ImportPos (KopfNr, Artikel, Menge, Preis) VALUES {pos};");
            return host;
        }

        /// <summary>
        /// Runs one generation in a fresh Context bound to the host's Mandant and asserts what
        /// BelegeErzeugen returns. The config string may be XML or a file path. kopf and pos, when
        /// given, supply the rows, even though Belege still names ImportKopf on a host that lacks
        /// that table. The generator is returned after its context is disposed, and callers read
        /// counts, handles and Context.ErrorMessage from it.
        /// </summary>
        private static BelegGenerator Generate(TestHost host, string config, bool expected = true, DataTable kopf = null, DataTable pos = null)
        {
            using (var context = new Context())
            {
                context.Init(host.Mandant);
                var generator = new BelegGenerator(context);
                Assert.Equal(expected, generator.BelegeErzeugen(config, kopf, pos));
                return generator;
            }
        }

        [Fact]
        public void Generates_a_document_per_head_row_from_sql_tables()
        {
            using (var host = HostWithImport())
            {
                // Skript is an SQL statement run for each document with ${Beleg.Handle} and
                // ${BelegeTabelle.Nr} replaced by the new BelID and the head row's Nr; here it
                // writes each BelID back into ImportKopf.
                var generator = Generate(host, Config("").Replace(@"Tabelle=""ImportKopf""", @"Tabelle=""ImportKopf"" Skript=""UPDATE ImportKopf SET BelID=${Beleg.Handle} WHERE Nr=${BelegeTabelle.Nr}"""));

                Assert.Equal(2, generator.GenerierteBelege);
                Assert.Equal(new[] { 1, 2 }, generator.GenerierteBelIDs);
                Assert.Equal("1|VLS|1|D10000;2|VLS|2|D20000", host.Rows("SELECT BelID, Belegkennzeichen, Belegnummer, A0Konto FROM KHKVKBelege ORDER BY BelID"));
                Assert.Equal("1|A1|4|2.75|11;1|A2|10|0.8|8;2|A1|1|2.5|2.5", host.Rows("SELECT BelID, Artikelnummer, Menge, Einzelpreis, Gesamtpreis FROM KHKVKBelegePositionen ORDER BY BelPosID"));
                Assert.Equal("1|1;2|2", host.Rows("SELECT Nr, BelID FROM ImportKopf ORDER BY Nr"));
            }
        }

        [Fact]
        public void Generates_from_passed_tables_and_writes_values_back()
        {
            var kopf = new DataTable();
            kopf.Columns.Add("Nr", typeof(int));
            kopf.Columns.Add("Kunde", typeof(string));
            kopf.Columns.Add("BelID", typeof(int));
            kopf.Rows.Add(1, "D10000");
            kopf.Rows.Add(2, "D20000");
            var pos = new DataTable();
            pos.Columns.Add("KopfNr", typeof(int));
            pos.Columns.Add("Artikel", typeof(string));
            pos.Columns.Add("Menge", typeof(decimal));
            pos.Columns.Add("PosID", typeof(int));
            // The line rows list head 2 first, so the handles written back below show the order in
            // which lines are created.
            pos.Rows.Add(2, "A2", 5m);
            pos.Rows.Add(1, "A1", 3m);
            using (var host = new TestHost())
            {
                // SetzeTabellenWert writes the resolved value into that column of the passed row:
                // ${Beleg.Handle} into BelID of kopf and ${Position.Handle} into PosID of pos.
                // Here lines link to their head through Referenz.
                Generate(host, Config(@"<Feld Quelle=""BelID"" SetzeTabellenWert=""${Beleg.Handle}""/>", positionen: @"<Positionen><Feld Quelle=""KopfNr"" Referenz=""Nr""/>
                    <Feld Ziel=""Artikelnummer"" Quelle=""Artikel""/><Feld Ziel=""Menge"" Quelle=""Menge""/><Feld Quelle=""PosID"" SetzeTabellenWert=""${Position.Handle}""/></Positionen>"), kopf: kopf, pos: pos);

                Assert.Equal("1|D10000|1;2|D20000|2", host.Rows("SELECT BelID, A0Konto, Belegnummer FROM KHKVKBelege ORDER BY BelID"));
                Assert.Equal("1|A1|3|2.5;2|A2|5|0.8", host.Rows("SELECT BelID, Artikelnummer, Menge, Einzelpreis FROM KHKVKBelegePositionen ORDER BY BelID"));
                Assert.Equal(new object[] { 1, 2 }, new[] { kopf.Rows[0]["BelID"], kopf.Rows[1]["BelID"] });
                // Head 1's line, the second row, gets handle 1 and head 2's line gets 2, so lines
                // are made in head order, not table order.
                Assert.Equal(new object[] { 2, 1 }, new[] { pos.Rows[0]["PosID"], pos.Rows[1]["PosID"] });
            }
        }

        [Fact]
        public void A_sales_address_number_finds_the_customer_account_for_passed_tables()
        {
            var kopf = new DataTable();
            kopf.Columns.Add("Adresse", typeof(int));
            kopf.Rows.Add(200);
            using (var host = new TestHost())
            {
                // No Tabelle and no Positionen: the single passed head row makes one VRE document
                // without lines, and VKA0AdressNummer 200 yields A0Konto D20000 while Adresse
                // keeps 200.
                Generate(host, @"<Beleggenerator><Belege><Feld Ziel=""Belegkennzeichen"" Standard=""VRE""/><Feld Ziel=""VKA0AdressNummer"" Quelle=""Adresse""/></Belege></Beleggenerator>", kopf: kopf);
                Assert.Equal("D20000|200", host.Rows("SELECT A0Konto, Adresse FROM KHKVKBelege"));
            }
        }

        [Fact]
        public void Macro_returns_the_generated_documents()
        {
            using (var host = HostWithImport())
            {
                // ${Parameter.Marke} is filled from the macro parameter named Marke, which sits
                // beside the underscore parameters that carry the config and connection choice.
                var config = Config("").Replace(@"Tabelle=""ImportKopf""", @"Tabelle=""ImportKopf"" Skript=""UPDATE ImportKopf SET BelID=${Beleg.Handle}, Info='${Parameter.Marke}' WHERE Nr=${BelegeTabelle.Nr}""");
                var parameters = new NamedParameters { new NamedParameter("_ConfigXML", config), new NamedParameter("_UseSageConnenction", "ja"), new NamedParameter("Marke", "M1") };
                var result = host.RunMacro(new BeleggeneratorMacro(), parameters, null, out bool cancel, out string message);

                Assert.False(cancel, message);
                // The macro reports its count and the BelIDs and Belegnummern joined with
                // semicolons; the last two share one data type.
                Assert.Equal("2", result.TryGetItem("_AnzahlBelege").Value);
                Assert.Equal("1;2", result.TryGetItem("_GenerierteBelID").Value);
                Assert.Equal("1;2", result.TryGetItem("_GenerierteBelegnummer").Value);
                Assert.Equal(result.TryGetItem("_GenerierteBelID").DataType, result.TryGetItem("_GenerierteBelegnummer").DataType);
                Assert.Equal("1|M1;2|M1", host.Rows("SELECT BelID, Info FROM ImportKopf ORDER BY Nr"));
            }
        }

        [Fact]
        public void Macro_cancels_without_config_and_with_the_hosts_error_text()
        {
            using (var host = HostWithImport("(1, 'D99999')"))
            {
                // With no parameters at all the macro cancels with its own message.
                host.RunMacro(new BeleggeneratorMacro(), new NamedParameters(), null, out bool cancel, out string message);
                Assert.True(cancel);
                Assert.Equal("Es wurde keine Config-Datei angegeben", message);

                // _Parameter1 carries the config as well; the only head names account D99999,
                // unknown to the host, and the host's error text becomes the macro message.
                host.RunMacro(new BeleggeneratorMacro(), new NamedParameters { new NamedParameter("_Parameter1", Config("")) }, null, out cancel, out message);
                Assert.True(cancel);
                Assert.Equal("Konto D99999 nicht gefunden", message);
            }
        }

        [Fact]
        public void A_config_that_is_not_xml_or_cannot_be_read_fails()
        {
            using (var host = new TestHost())
            {
                // Unbalanced XML fails with a message naming the Beleggenerator element; a path to
                // a missing file fails with a message naming that file.
                Assert.Contains("Beleggenerator", Generate(host, "<Beleggenerator><Belege>", false).Context.ErrorMessage);
                Assert.Contains("fehlt.xml", Generate(host, Path.Combine(host.Folder, "fehlt.xml"), false).Context.ErrorMessage);
            }
        }

        [Fact]
        public void Grouped_head_rows_make_one_document_each_with_their_rows_as_lines()
        {
            using (var host = HostWithImport("(1, 'D10000'), (2, 'D20000'), (3, 'D10000')"))
            {
                host.Sql("UPDATE ImportKopf SET Info = 'A' || Nr");
                // Gruppieren on Kunde merges heads with the same Kunde: heads 1 and 3 share D10000
                // and make one document, head 2 another. The new Positionen node names no table,
                // so each merged head row becomes one line with A1 as Standard article and Nr as
                // Menge.
                var config = Config("").Replace(@"Quelle=""Kunde""", @"Quelle=""Kunde"" Gruppieren=""ja""")
                    .Replace(Positionen, @"<Positionen><Feld Ziel=""Artikelnummer"" Standard=""A1""/><Feld Ziel=""Menge"" Quelle=""Nr""/></Positionen>");
                Assert.Equal(2, Generate(host, config).GenerierteBelege);
                // D10000's document carries Menge 1 and 3 from heads 1 and 3; D20000's carries
                // Menge 2.
                Assert.Equal("D10000|1;D10000|3;D20000|2", host.Rows("SELECT A0Konto, Menge FROM KHKVKBelegePositionen JOIN KHKVKBelege USING (BelID) ORDER BY A0Konto, Menge"));

                // Without a Positionen node the documents are made from the heads alone.
                Assert.Equal(2, Generate(host, config.Substring(0, config.IndexOf("<Positionen>")) + "</Beleggenerator>").GenerierteBelege);
                // BelID > 2 skips the two documents of the first run.
                Assert.Equal("D10000;D20000", host.Rows("SELECT A0Konto FROM KHKVKBelege WHERE BelID > 2 ORDER BY BelID"));
            }
        }

        [Fact]
        public void Documents_of_one_account_share_a_vorgang_and_can_be_parked()
        {
            using (var host = HostWithImport("(1, 'D10000'), (2, 'D20000'), (3, 'D10000')", "(1, 'A1', 1, NULL), (2, 'A1', 1, NULL), (3, 'A1', 1, NULL)"))
            {
                // InEinemVorgang puts documents of one account into one Vorgang: documents 1 and 3
                // for D10000 share VorgangID 1 and document 2 gets 2. Parken saves all three with
                // Speicherstatus 1.
                Generate(host, Config("", @"InEinemVorgang=""ja"" Parken=""ja"""));
                Assert.Equal("1|1|1;2|2|1;3|1|1", host.Rows("SELECT BelID, VorgangID, Speicherstatus FROM KHKVKBelege ORDER BY BelID"));

                // Without those attributes, the three new documents get three distinct Vorgang ids
                // and Speicherstatus 0.
                Generate(host, Config(""));
                Assert.Equal("3|0", host.Rows("SELECT COUNT(DISTINCT VorgangID), MAX(Speicherstatus) FROM KHKVKBelege WHERE BelID > 3"));
            }
        }

        [Fact]
        public void A_handle_field_edits_the_saved_document()
        {
            using (var host = HostWithImport("(1, 'D10000')", "(1, 'A1', 1, NULL)"))
            {
                // The first run creates document 1 with one A1 line; the import rows are then
                // pointed at BelID 1 and changed to A2 with Menge 2.
                Generate(host, Config(""));
                host.Sql("UPDATE ImportKopf SET BelID = 1; UPDATE ImportPos SET Artikel = 'A2', Menge = 2");
                // Ziel Handle names an existing BelID, so document 1 is edited instead of a new
                // one being made. It keeps Belegnummer 1, takes the new Kopftext, and the import
                // line is appended after its A1 line.
                var generator = Generate(host, Config(@"<Feld Ziel=""Handle"" Quelle=""BelID""/><Feld Ziel=""Kopftext"" Standard=""geändert""/>"));

                Assert.Equal(new[] { 1 }, generator.GenerierteBelIDs);
                Assert.Equal("1|1|geändert", host.Rows("SELECT BelID, Belegnummer, Kopftext FROM KHKVKBelege"));
                Assert.Equal("A1|1;A2|2", host.Rows("SELECT Artikelnummer, Menge FROM KHKVKBelegePositionen ORDER BY Position"));
            }
        }

        [Theory]
        [InlineData("ELS", "KHKEKBelege")]
        [InlineData("VSD", "KHKVKBelege")]
        public void The_belegkennzeichen_chooses_sales_or_purchase(string kennzeichen, string table)
        {
            using (var host = HostWithImport("(1, 'K70000')", "(1, 'A1', 2, NULL)"))
            {
                // ON CONFLICT DO NOTHING keeps the insert from failing when K70000 already exists,
                // so the account is in KHKKontokorrent for both cases.
                host.Sql($"UPDATE ImportKopf SET BK = '{kennzeichen}'; INSERT INTO KHKKontokorrent (Kto, Mandant) VALUES ('K70000', 1) ON CONFLICT DO NOTHING");
                var generator = Generate(host, Config(""));
                // ELS gives a purchase document in KHKEKBelege with Erfassungsart 4100, and VSD a
                // sales document in KHKVKBelege with 4000. A1 at Menge 2 is priced 1.25 on
                // purchase and 2.5 on sale.
                Assert.Equal(table == "KHKVKBelege" ? 4000 : 4100, generator.GenerierterBelegErfassungsart);
                Assert.Equal($"{kennzeichen}|K70000|{(table == "KHKVKBelege" ? "2.5" : "1.25")}", host.Rows($"SELECT Belegkennzeichen, A0Konto, Einzelpreis FROM {table} JOIN {table}Positionen USING (BelID)"));
            }
        }

        [Theory]
        [InlineData("XLS")]
        [InlineData("VL")]
        public void A_bad_belegkennzeichen_fails(string kennzeichen)
        {
            using (var host = HostWithImport("(1, 'D10000')"))
            {
                host.Sql($"UPDATE ImportKopf SET BK = '{kennzeichen}'");
                // Both an unknown first letter and a two-letter code make BelegeErzeugen return
                // false with no document counted.
                Assert.Equal(0, Generate(host, Config(""), expected: false).GenerierteBelege);
            }
        }

        [Fact]
        public void An_erfassungsart_overrides_the_belegkennzeichen_for_an_edited_document()
        {
            using (var host = HostWithImport("(1, 'K70000')", "(1, 'A1', 1, NULL)"))
            {
                host.Sql("UPDATE ImportKopf SET BK = 'ELS'");
                // The first run creates purchase document 1 from ELS.
                Generate(host, Config(""));
                host.Sql("UPDATE ImportKopf SET BK = NULL, BelID = 1");
                // Clearing BK and removing Standard VLS leaves no Belegkennzeichen at all.
                // Erfassungsart 4100 alone marks Handle 1 as a purchase document, so its second
                // line lands in KHKEKBelegePositionen.
                var generator = Generate(host, Config(@"<Feld Ziel=""Handle"" Quelle=""BelID""/><Feld Ziel=""Erfassungsart"" Standard=""4100""/>").Replace(@"Standard=""VLS""", ""));
                Assert.Equal(4100, generator.GenerierterBelegErfassungsart);
                Assert.Equal("2", host.Rows("SELECT COUNT(*) FROM KHKEKBelegePositionen WHERE BelID = 1"));
            }
        }

        [Fact]
        public void Lines_keep_stock_place_batches_with_expiry_and_serial_numbers()
        {
            using (var host = HostWithImport("(1, 'D10000')", "(1, 'A1', 2, NULL), (1, 'A2', NULL, NULL), (1, 'A1', 5, NULL)"))
            {
                // Place 7 is created for the first line. The second line has no Menge but three
                // serial numbers, and the third carries several batches in one string.
                host.Sql(@"INSERT INTO KHKLagerplaetze VALUES (7, 1, 'Regal 7');
                    UPDATE ImportPos SET Charge = 'C1', Verfall = '2027-03-31', Platz = 7 WHERE Artikel = 'A1' AND Menge = 2;
                    UPDATE ImportPos SET Serie = 'S1,S2,S3' WHERE Artikel = 'A2';
                    UPDATE ImportPos SET Charge = '2|C2|2027-01-01|3|C3' WHERE Menge = 5;");
                Generate(host, Config("", positionen: Positionen.Replace("</Positionen>", @"<Feld Ziel=""Charge"" Quelle=""Charge""/>
                    <Feld Ziel=""Verfallsdatum"" Quelle=""Verfall""/><Feld Ziel=""Seriennummer"" Quelle=""Serie""/><Feld Ziel=""PlatzID"" Quelle=""Platz""/></Positionen>")));

                Assert.Equal("A1|2|7|2|C1|;A2|3|||S1,S2,S3;A1|5||2|C2;3|C3|", host.Rows("SELECT Artikelnummer, Menge, PlatzID, Chargen, Seriennummern FROM KHKVKBelegePositionen ORDER BY Position"));
                // Only C1 and C2 came with an expiry, and only they appear in KHKChargen, each
                // with its own date.
                Assert.Equal("C1|2027-03-31;C2|2027-01-01", host.Rows("SELECT Charge, Verfallsdatum FROM KHKChargen ORDER BY Charge"));
            }
        }

        [Fact]
        public void User_fields_rtf_texts_and_print_flags_reach_the_document()
        {
            using (var host = HostWithImport("(1, 'D10000')", "(1, 'A1', 1, NULL)"))
            {
                // USER_Info exists only after the ALTER TABLE. Print process 5 gets two print
                // documents: Lieferschein as main document with two copies, and Kopie.
                host.Sql(@"ALTER TABLE KHKVKBelege ADD USER_Info TEXT; UPDATE ImportKopf SET Info = 'Eilt';
                    INSERT INTO KHKDruckprozesseDruckbelege2 (TAN, DruckprozessTAN, Druckindex, BerichtName, Warten, Exemplare, IstHauptbeleg) VALUES (1, 5, 1, 'Lieferschein', 0, 2, 1), (2, 5, 2, 'Kopie', 0, 1, 0);");
                // Fett asks for bold: Kopftext stays plain while KopftextRtf carries the RTF bold
                // control word.
                Generate(host, Config(@"<Feld Ziel=""User_Info"" Quelle=""Info""/><Feld Ziel=""Kopftext"" Standard=""Hallo Welt"" Fett=""ja""/><Feld Ziel=""Druckprozess"" Standard=""5""/>"));

                Assert.Equal("Eilt|Hallo Welt|1|5", host.Rows("SELECT USER_Info, Kopftext, Status, Druckprozess FROM KHKVKBelege"));
                Assert.Contains(@"\b", host.Rows("SELECT KopftextRtf FROM KHKVKBelege"));
                Assert.Contains("Hallo Welt", host.Rows("SELECT KopftextRtf FROM KHKVKBelege"));
                // Only the main print document of process 5 is flagged: one row for document 1
                // with Typ 4000, Lieferschein, two copies and the Mitarbeiter tester.
                Assert.Equal("1|4000|Lieferschein|2|6|tester|1", host.Rows("SELECT BelID, Typ, BerichtName, Exemplare, Druckkennzeichen, Mitarbeiter, DruckbelegTAN FROM KHKDruckbelegeKennzeichen"));
            }
        }
    }
}
