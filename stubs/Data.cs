// Stand-in for the host (not the real SDK): the host's database device, played by SQLite instead of SQL Server.
using System;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace Sagede.OfficeLine.Data
{
    /// <summary>The host's device: its database connection, its TAN counters and its entities.</summary>
    public class GenericDevice
    {
        public GenericDevice(string databaseFile)
        {
            SQLitePCL.Batteries.Init();
            bool isNew = !File.Exists(databaseFile);
            ConnectionAdoNet = new AdoNetConnection(new SqliteConnectionStringBuilder { DataSource = databaseFile }.ToString());
            if (isNew)
            {
                using (var schema = typeof(GenericDevice).Assembly.GetManifestResourceStream("Sagede.schema.sql"))
                using (var reader = new StreamReader(schema))
                {
                    ConnectionAdoNet.Execute(reader.ReadToEnd());
                }
            }
            Entities = new Devices.Main.Entities(this);
        }

        public AdoNetConnection ConnectionAdoNet { get; }

        public Devices.Main.Entities Entities { get; }

        /// <summary>Next number of the given table's TAN counter.</summary>
        public int GetTan(string table, short mandant)
        {
            ConnectionAdoNet.Execute("INSERT OR IGNORE INTO KHKTan (Tabelle, Mandant, Tan) VALUES (@t, @m, 0); UPDATE KHKTan SET Tan = Tan + 1 WHERE Tabelle = @t AND Mandant = @m", ("@t", table), ("@m", mandant));
            return Convert.ToInt32(ConnectionAdoNet.Scalar("SELECT Tan FROM KHKTan WHERE Tabelle = @t AND Mandant = @m", ("@t", table), ("@m", mandant)));
        }
    }

    public class AdoNetConnection
    {
        private readonly string _connectionString;

        public AdoNetConnection(string connectionString)
        {
            _connectionString = connectionString;
            Lookup = new GenericLookup(this);
        }

        public GenericLookup Lookup { get; }

        /// <summary>A new, closed connection to the same database.</summary>
        public DbConnection CloneRealConnection() => new TsqlConnection(_connectionString);

        public GenericDataReader ExecuteReader(string sql)
        {
            var connection = CloneRealConnection();
            connection.Open();
            var command = connection.CreateCommand();
            command.CommandText = sql;
            return new GenericDataReader(command.ExecuteReader(CommandBehavior.CloseConnection));
        }

        public IGenericCommand CreateSqlStringCommand(string sql) => new GenericCommand(this, sql);

        internal int Execute(string sql, params (string Name, object Value)[] parameters)
        {
            using (var connection = CloneRealConnection())
            {
                connection.Open();
                return Prepare(connection, sql, parameters).ExecuteNonQuery();
            }
        }

        internal object Scalar(string sql, params (string Name, object Value)[] parameters)
        {
            using (var connection = CloneRealConnection())
            {
                connection.Open();
                var value = Prepare(connection, sql, parameters).ExecuteScalar();
                return value == DBNull.Value ? null : value;
            }
        }

        internal DataTable Table(string sql, params (string Name, object Value)[] parameters)
        {
            using (var connection = CloneRealConnection())
            {
                connection.Open();
                var table = new DataTable();
                using (var reader = Prepare(connection, sql, parameters).ExecuteReader())
                {
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        table.Columns.Add(reader.GetName(i), typeof(object));
                    }
                    while (reader.Read())
                    {
                        var values = new object[reader.FieldCount];
                        reader.GetValues(values);
                        table.Rows.Add(values);
                    }
                }
                return table;
            }
        }

        private static DbCommand Prepare(DbConnection connection, string sql, (string Name, object Value)[] parameters)
        {
            var command = connection.CreateCommand();
            command.CommandText = sql;
            foreach (var (name, value) in parameters)
            {
                var parameter = command.CreateParameter();
                parameter.ParameterName = name;
                parameter.Value = value ?? DBNull.Value;
                command.Parameters.Add(parameter);
            }
            return command;
        }
    }

    public class GenericLookup
    {
        private readonly AdoNetConnection _connection;

        internal GenericLookup(AdoNetConnection connection) => _connection = connection;

        /// <summary>The value of an expression in the first row of a table that the condition selects, as text.</summary>
        public string GetString(string expression, string table, string where)
            => Convert.ToString(_connection.Scalar($"SELECT {expression} FROM {table} WHERE {where}"));
    }

    public sealed class GenericDataReader : IDisposable
    {
        private readonly DbDataReader _reader;

        internal GenericDataReader(DbDataReader reader) => _reader = reader;

        public bool Read() => _reader.Read();

        public string GetString(string column) => Convert.ToString(_reader[column]);

        public void Close() => _reader.Close();

        public void Dispose() => _reader.Dispose();
    }

    public interface IGenericCommand
    {
        void AppendInParameter(string name, Type type, object value);
        int ExecuteNonQuery();
    }

    internal class GenericCommand : IGenericCommand
    {
        private readonly AdoNetConnection _connection;
        private readonly string _sql;
        private readonly System.Collections.Generic.List<(string, object)> _parameters = new System.Collections.Generic.List<(string, object)>();

        internal GenericCommand(AdoNetConnection connection, string sql)
        {
            _connection = connection;
            _sql = sql;
        }

        public void AppendInParameter(string name, Type type, object value) => _parameters.Add((name, value));

        public int ExecuteNonQuery() => _connection.Execute(_sql, _parameters.ToArray());
    }

    /// <summary>
    /// A SQLite connection whose commands accept the T-SQL forms the project's SQL uses, and whose
    /// provider factory creates a data adapter (Microsoft.Data.Sqlite has none).
    /// </summary>
    public class TsqlConnection : SqliteConnection
    {
        public TsqlConnection(string connectionString) : base(connectionString) { }

        /// <summary>
        /// Unlike SqliteConnection, whose commands take their text as given, every command made
        /// here is a TsqlCommand, so its text passes through Rewrite.
        /// </summary>
        public override SqliteCommand CreateCommand() => new TsqlCommand { Connection = this };

        protected override DbProviderFactory DbProviderFactory => TsqlFactory.Instance;
    }

    public class TsqlCommand : SqliteCommand
    {
        private static readonly Regex _readUncommitted = new Regex(@"\s*WITH\s*\(\s*READUNCOMMITTED\s*\)", RegexOptions.IgnoreCase);
        private static readonly Regex _top = new Regex(@"\bSELECT\s+TOP\s+(\d+)\s+", RegexOptions.IgnoreCase);
        private static readonly Regex _isNull = new Regex(@"\bIsNull\s*\(", RegexOptions.IgnoreCase);
        private static readonly Regex _stringPlus = new Regex(@"\+(?=\s*')|(?<='\s*)\+");

        public override string CommandText
        {
            get => base.CommandText;
            // SqliteCommand stores the text as set. Here it is rewritten first, so reading
            // CommandText back gives the SQLite form, not the text that was assigned.
            set => base.CommandText = value == null ? null : Rewrite(value);
        }

        /// <summary>Rewrites the T-SQL forms that the project's given SQL uses into SQLite's.</summary>
        public static string Rewrite(string sql)
        {
            sql = _readUncommitted.Replace(sql, string.Empty);
            sql = _isNull.Replace(sql, "IFNULL(");
            sql = sql.Replace("@@IDENTITY", "last_insert_rowid()");
            sql = _stringPlus.Replace(sql, "||");
            Match top;
            // Each pass removes one TOP, so the loop ends. "SELECT TOP 1 a FROM t; SELECT b"
            // becomes "SELECT a FROM t LIMIT 1 ; SELECT b".
            while ((top = _top.Match(sql)).Success)
            {
                // LIMIT goes to the end of the statement, or of the parenthesis the SELECT stands in.
                int depth = 0, end = top.Index + top.Length;
                for (; end < sql.Length; end++)
                {
                    if (sql[end] == '(') depth++;
                    else if (sql[end] == ')' && depth-- == 0) break;
                    else if (sql[end] == ';' && depth == 0) break;
                }
                sql = new StringBuilder(sql).Insert(end, " LIMIT " + top.Groups[1].Value + " ")
                    .Remove(top.Index, top.Length).Insert(top.Index, "SELECT ").ToString();
            }
            return sql;
        }
    }

    public class TsqlFactory : DbProviderFactory
    {
        public static readonly TsqlFactory Instance = new TsqlFactory();

        public override DbCommand CreateCommand() => new TsqlCommand();

        public override DbParameter CreateParameter() => new SqliteParameter();

        public override DbDataAdapter CreateDataAdapter() => new TsqlDataAdapter();

        private class TsqlDataAdapter : DbDataAdapter { }
    }
}
