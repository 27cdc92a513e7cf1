/*
 * Builds a throwaway host for tests: a fresh temp folder holding a new database file for a
 * Mandant, seeded with accounts and articles. Helpers then run SQL against it, read results as
 * tables or flat text, run macros and create services bound to that Mandant, and Dispose deletes
 * the folder.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.IO;
using Sagede.ApplicationServer.OfficeLine;
using Sagede.Core.Data;
using Sagede.OfficeLine.Engine;
using Sagede.OfficeLine.Shared.RealTimeData.MacroProcess;
using Sagede.Shared.RealTimeData.Common;

namespace LordeTix.Tests
{
    /// <summary>Plays the host: a Mandant on a new database with two customers, a supplier and two articles.</summary>
    internal sealed class TestHost : IDisposable
    {
        public TestHost()
        {
            // The GUID in "N" format gives every instance its own folder and database, so tests
            // never see each other's rows.
            Folder = Path.Combine(Path.GetTempPath(), "lordetix-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            Mandant = new Mandant(Path.Combine(Folder, "host.db"), 1, "tester");
            // Every seeded row uses Mandant 1, the same number passed to the constructor above.
            Sql(@"INSERT INTO KHKKontokorrent (Kto, Mandant, KtoArt, Adresse, Rabatt) VALUES ('D10000', 1, 'D', 100, 5), ('D20000', 1, 'D', 200, 0), ('K70000', 1, 'K', 700, 3);
                  INSERT INTO KHKArtikel (Artikelnummer, Mandant, Bezeichnung1, Verkaufspreis, Einkaufspreis) VALUES ('A1', 1, 'Schraube', 2.5, 1.25), ('A2', 1, 'Mutter', 0.8, 0.3);");
        }

        public string Folder { get; }
        public Mandant Mandant { get; }

        public void Sql(string sql)
        {
            // A separate connection is opened and disposed on each call, so none stays open
            // between statements.
            using (var connection = Mandant.MainDevice.ConnectionAdoNet.CloneRealConnection())
            {
                connection.Open();
                var command = connection.CreateCommand();
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }
        }

        public DataTable Query(string sql)
        {
            using (var connection = Mandant.MainDevice.ConnectionAdoNet.CloneRealConnection())
            {
                // The factory comes from the connection itself, so the adapter matches its
                // provider; Fill opens the still-closed connection and closes it again.
                var adapter = DbProviderFactories.GetFactory(connection).CreateDataAdapter();
                adapter.SelectCommand = connection.CreateCommand();
                adapter.SelectCommand.CommandText = sql;
                var table = new DataTable();
                adapter.Fill(table);
                return table;
            }
        }

        /// <summary>The rows as text: values joined with '|', rows with ';'.</summary>
        public string Rows(string sql)
            => string.Join(";", Query(sql).Rows.Cast<DataRow>().Select(r => string.Join("|", r.ItemArray.Select(v => Convert.ToString(v, CultureInfo.InvariantCulture)))));

        /// <summary>
        /// A null record becomes an empty DataContainer before the macro runs.
        /// </summary>
        public NamedParameters RunMacro(MacroProcessBase macro, NamedParameters parameters, DataContainer record, out bool cancel, out string message)
            => macro.Run(Mandant, parameters, record ?? new DataContainer(), out cancel, out message);

        public T Service<T>() where T : DataServiceBase, new()
        {
            var service = new T();
            service.Initialize(Mandant);
            return service;
        }

        public void Dispose()
        {
            // Only IOException is swallowed, so a locked file skips cleanup without failing the
            // test; other exceptions still propagate.
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
