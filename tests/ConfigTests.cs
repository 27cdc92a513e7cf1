/*
 * Unit tests, run with xUnit, fix how the document generator reads its XML configuration and how
 * its helper functions behave. Parse builds a configuration from an XML string and optional
 * variables, and fails the test at once if Init rejects it, so later assertions only see a
 * configuration that initialised. The other tests check single fields, placeholder replacement for
 * parameters, variables and table rows, key-value parameter strings, CSV joining and calendar
 * weeks. Each test uses one input and compares the result with its expected text or number.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Xml.Linq;
using LordeTix.Beleggenerator;
using LordeTix.cyvaro.SageAPI;
using Sagede.OfficeLine.Wawi.Tools;
using Sagede.Shared.RealTimeData.Common;
using Sagede.Shared.RealTimeData.Common.Enumerations;
using Xunit;

namespace LordeTix.Tests
{
    public class ConfigTests
    {
        /// <summary>
        /// hasPositionTable stands for a line table handed in from outside, and the second
        /// constructor argument is null in every call here.
        /// </summary>
        private static BeleggeneratorConfig Parse(string xml, bool hasPositionTable = false, Dictionary<string, object> variables = null)
        {
            var config = new BeleggeneratorConfig(variables, null, XDocument.Parse(xml));
            Assert.True(config.Init(hasPositionTable));
            return config;
        }

        [Fact]
        public void Config_sorts_fields_into_their_lists()
        {
            // The booleans are written as ja, 1 and wahr to check that each counts as true. The
            // table name is padded with spaces and the query holds a variable placeholder, so the
            // asserts below expect the trimmed name Kopf and the text Jahr=2026.
            var config = Parse(@"<Beleggenerator InEinemVorgang=""ja"" Parken=""1"">
                <Belege Tabelle="" Kopf "" Abfrage=""Jahr=${Variable.Jahr}"">
                  <Feld Ziel=""Handle"" Quelle=""BelID""/>
                  <Feld ObjectProperty=""A0Konto"" TabellenFeld=""Kunde"" Gruppieren=""wahr""/>
                  <Feld Ziel=""User_Info"" Quelle=""Info"" Sortierung=""2""/>
                  <Feld Ziel=""Kopftext"" Quelle=""Text"" Sortierung=""1""/>
                </Belege></Beleggenerator>", variables: new Dictionary<string, object> { ["Jahr"] = 2026 });

            Assert.True(config.InEinemVorgang);
            Assert.True(config.Parken);
            Assert.Equal("Kopf", config.BelegeTableName);
            Assert.Equal("Jahr=2026", config.BelegeCommand);
            Assert.Equal("BelID", config.BelegHandleField.TableField);
            // Of the four Feld elements only three are expected in Fields, while BelID is expected
            // as the table column of the handle field.
            Assert.Equal(3, config.Fields.Count);
            // Sortierung 1 on Text comes before Sortierung 2 on Info, so the order follows that
            // attribute and not the order of the elements.
            Assert.Equal(new[] { "Text", "Info" }, config.BelegeOrderFields.ConvertAll(f => f.TableField));
            // Ziel names are expected lower-cased in ObjectProperty, so User_Info becomes
            // user_info.
            Assert.Equal("user_info", Assert.Single(config.BelegeUserFields).ObjectProperty);
            // Handle and A0Konto are standard fields and user fields are never mapped to properties.
            Assert.Equal("kopftext", Assert.Single(config.BelegeMappingFields).ObjectProperty);
            // Gruppieren=wahr on the account field is expected to turn on Zusammenfassen; with no
            // Positionen node and no passed line table, no lines are loaded.
            Assert.True(config.Zusammenfassen);
            Assert.False(config.PositionenLaden);
        }

        [Fact]
        public void Config_loads_lines_from_a_line_table_or_a_passed_table()
        {
            // With a Positionen node present, Zusammenfassen is expected false even though the
            // account field has Gruppieren=1. The line column KopfNr is tied to the header column
            // Nr through BelegeTabellenFeld.
            var withLines = Parse(@"<Beleggenerator><Belege Tabelle=""K""><Feld Ziel=""A0Konto"" Quelle=""Kto"" Gruppieren=""1""/></Belege>
                <Positionen Tabelle=""P""><Feld Quelle=""KopfNr"" BelegeTabellenFeld=""Nr""/></Positionen></Beleggenerator>");
            Assert.True(withLines.PositionenLaden);
            Assert.False(withLines.Zusammenfassen);
            Assert.Equal("Nr", Assert.Single(withLines.PositionenBelegFields).BelegFeld);

            // An empty Belege node with no Positionen node still loads lines once a line table is
            // passed in.
            Assert.True(Parse(@"<Beleggenerator><Belege/></Beleggenerator>", hasPositionTable: true).PositionenLaden);
        }

        [Theory]
        [InlineData("<Andere/>")]
        [InlineData("<Beleggenerator><Positionen/></Beleggenerator>")]
        public void Config_without_its_nodes_fails(string xml)
        {
            // Init is called directly here because Parse asserts success. A root other than
            // Beleggenerator, or one without a Belege node, must make Init return false.
            Assert.False(new BeleggeneratorConfig(null, null, XDocument.Parse(xml)).Init(false));
        }

        [Fact]
        public void Field_reads_its_attributes_and_aliases()
        {
            // AnhangFormat keeps its surrounding spaces, as the expected separator " / " shows,
            // and Anhang=Hinter is matched to the lower-case member hinter; Schriftgroesse 12 is
            // expected as the double 12.
            var field = new FieldConfig(null, null, XElement.Parse(@"<Feld Ziel=""Langtext"" Quelle=""Txt"" Standard=""x"" Anhang=""Hinter"" AnhangFormat="" / ""
                Schriftart=""Arial"" Schriftgroesse=""12"" Fett=""true"" Positionstyp=""Text"" SetzeTabellenWert=""${Beleg.Handle}""/>"));
            Assert.True(field.Init());
            Assert.Equal("langtext", field.ObjectProperty);
            Assert.Equal("Txt", field.TableField);
            Assert.True(field.HasDefault);
            Assert.Equal(FieldConfig.AppendMode.hinter, field.Append);
            Assert.Equal(" / ", field.AppendSeparator);
            Assert.Equal(12d, field.FontSize);
            Assert.True(field.Bold);
            Assert.Equal("${Beleg.Handle}", field.SetTableValue);
            // Positionstyp=Text limits the field to text lines, so an article line is rejected.
            Assert.True(field.IsValid(Positionstyp.Text));
            Assert.False(field.IsValid(Positionstyp.Artikel));
        }

        [Fact]
        public void Field_with_unknown_append_mode_and_no_type_applies_to_every_line()
        {
            // An unknown Anhang value falls back to kein. A field with only Quelle maps to no
            // property, but Sortierung makes it an order field.
            var field = new FieldConfig(null, null, XElement.Parse(@"<Feld Quelle=""Nr"" Anhang=""daneben"" Sortierung=""1""/>"));
            Assert.True(field.Init());
            Assert.Equal(FieldConfig.AppendMode.kein, field.Append);
            Assert.False(field.IsObjectMapping);
            Assert.True(field.IsOrderFeld);
            // With no Positionstyp attribute, the field applies to every line type, Optional
            // included.
            Assert.True(field.IsValid(Positionstyp.Optional));
        }

        [Fact]
        public void Parameter_placeholders_take_parameters_before_variables()
        {
            var variables = new Dictionary<string, object> { ["Kunde"] = "V", ["Nur"] = 7 };
            var parameters = new NamedParameters
            {
                new NamedParameter("Kunde", "P"),
                new NamedParameter("Liste", "1;2;3", DataTypeSimple.Text, true),
            };
            // ${Parameter.kunde} matches the parameter Kunde regardless of case and takes P over
            // the variable V. {@Variable.Nur} is the second placeholder form and gives 7. The
            // value list 1;2;3 is expected joined with commas. An unknown parameter stays as
            // written. [*t] becomes a tab while [*T] is left unchanged.
            string text = ReplaceHelper.ReplaceParameterPlatzhalter("${Parameter.kunde}|{@Variable.Nur}|${Parameter.Liste}|${Parameter.Fehlt}[*t][*T]", variables, parameters);
            Assert.Equal("P|7|1,2,3|${Parameter.Fehlt}\t[*T]", text);
        }

        [Fact]
        public void Table_placeholders_read_the_rows_columns()
        {
            var config = Parse(@"<Beleggenerator><Belege><Feld Quelle=""Nr""/><Feld Quelle=""Name"" Standard=""leer""/></Belege></Beleggenerator>");
            var table = new DataTable();
            table.Columns.Add("Nr", typeof(int));
            table.Columns.Add("Name", typeof(string));
            var row = new BelegRow(config, table.Rows.Add(4, null));
            // Nr 4 is printed as it is. Name has no value in the row, so the field's Standard
            // value leer is used. An unknown column becomes an empty string, which leaves the
            // trailing space.
            Assert.Equal("4 leer ", ReplaceHelper.ReplaceBelegPlatzhalter("{@BelegeTabelle.nr} ${BelegeTabelle.Name} ${BelegeTabelle.Fehlt}", row));
        }

        [Fact]
        public void Extract_parameters_splits_at_semicolons_outside_quotes()
        {
            // The semicolon inside the quoted KeyFields value does not split it, and the quotes
            // are dropped. The repeated key X keeps its last value 22, and Leer:= with nothing
            // after it gives an empty string.
            var parameters = StaticConvert.ExtractParameters("Table:=KHKArtikel;KeyFields:=\"A;B\";X:=1;X:=22;Leer:=");
            Assert.Equal("KHKArtikel", parameters["Table"]);
            Assert.Equal("A;B", parameters["KeyFields"]);
            Assert.Equal("22", parameters["X"]);
            Assert.Equal(string.Empty, parameters["Leer"]);
        }

        [Fact]
        public void Csv_keeps_a_field_for_each_leading_empty_item()
        {
            // The two empty items before c must still give two separators, so the result is ,,c
            // and not c.
            Assert.Equal(",,c", new[] { "", "", "c" }.MakeCSV());
        }

        [Fact]
        public void Calendar_weeks_follow_the_european_rule_at_the_turn_of_the_year()
        {
            // 30 December 2024 is a Monday in the week holding Thursday 2 January 2025, so it is
            // week 1. 1 January 2027 is a Friday, so it still belongs to week 53 of 2026, a year
            // that begins on a Thursday.
            Assert.Equal(1, Converter.Kalenderwoche(new DateTime(2024, 12, 30)));
            Assert.Equal(53, Converter.Kalenderwoche(new DateTime(2027, 1, 1)));
        }
    }
}
