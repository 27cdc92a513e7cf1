// Stand-in for the host (not the real SDK): the Mandant the host opens, its managers, and the host's logger.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Sagede.OfficeLine.Data;

namespace Sagede.OfficeLine.Engine
{
    /// <summary>A Mandant of the host, opened on a SQLite database file (its tables are created when the file is new).</summary>
    public class Mandant
    {
        public Mandant(string databaseFile, short id, string benutzer)
        {
            Id = id;
            Benutzer = new Benutzer { Name = benutzer };
            MainDevice = new GenericDevice(databaseFile);
            DatasetName = System.IO.Path.GetFileNameWithoutExtension(databaseFile);
        }

        public short Id { get; }
        public Benutzer Benutzer { get; }
        public GenericDevice MainDevice { get; }
        public string DatasetName { get; }
        public int CountryId { get; set; } = 49;
        public string Waehrung { get; set; } = "EUR";
        public PeriodenManager PeriodenManager { get; } = new PeriodenManager();
        public WaehrungsManager WaehrungsManager => new WaehrungsManager(Waehrung);
        public PropertyManager PropertyManager { get; } = new PropertyManager();
    }

    public class Benutzer
    {
        public string Name { get; set; }
    }

    public class PeriodenManager
    {
        public Perioden Perioden { get; } = new Perioden();
    }

    public class Perioden
    {
        public Periode Date2Periode(DateTime date) => new Periode { Jahr = date.Year };
    }

    public class Periode
    {
        public int Jahr { get; set; }
    }

    public class WaehrungsManager
    {
        private readonly string _waehrung;
        internal WaehrungsManager(string waehrung) => _waehrung = waehrung;

        public bool IsFremdwaehrung(string wkz, int datum) => !string.Equals(wkz, _waehrung, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Settings values the host sets; none set means empty.</summary>
    public class PropertyManager
    {
        public Dictionary<int, object> Values { get; } = new Dictionary<int, object>();

        public object GetValue(int id) => Values.TryGetValue(id, out var value) ? value : null;

        public PropertiesAllUsers PropertiesAllUsers => new PropertiesAllUsers(this);
    }

    public class PropertiesAllUsers
    {
        /// <summary>Property number of the transfer of invoices to accounting.</summary>
        public const int RechnungsuebergabeId = 1203;
        private readonly PropertyManager _manager;
        internal PropertiesAllUsers(PropertyManager manager) => _manager = manager;

        public int SchnittstelleRechnungswesenRechnungsuebergabe => Convert.ToInt32(_manager.GetValue(RechnungsuebergabeId) ?? 0);
    }

    /// <summary>The application date and year the host runs a macro or a data service with.</summary>
    public class ProcessContext
    {
        public DateTime? ApplicationDate { get; set; } = DateTime.Today;
        public int? ApplicationYear { get; set; } = DateTime.Today.Year;
    }
}

namespace Sagede.Core.Logging
{
    public interface ILogger
    {
        void LogVerbose(string message, params object[] args);
        void LogError(string message, params object[] args);
        void Error(string message);
        void LogTime(string measurement, long start);
    }

    /// <summary>Errors go to standard error, verbose lines only to System.Diagnostics.Trace.</summary>
    public static class LogManager
    {
        public static ILogger GetLogger(string category, string source) => new Logger(source);

        private class Logger : ILogger
        {
            private readonly string _source;
            public Logger(string source) => _source = source;

            public void LogVerbose(string message, params object[] args) => Trace.WriteLine(Format(message, args), _source);
            public void LogError(string message, params object[] args) => Error(Format(message, args));
            public void Error(string message) => Console.Error.WriteLine($"{_source}: {message}");
            public void LogTime(string measurement, long start) => Trace.WriteLine($"{measurement}: {Environment.TickCount - start} ms", _source);

            private static string Format(string message, object[] args)
            {
                if (args == null || args.Length == 0) return message;
                try { return string.Format(message, args); } catch (FormatException) { return message; }
            }
        }
    }
}
