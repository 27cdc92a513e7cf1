/*
 * Holds the mandant and an optional database connection shared by the objects of one generation
 * run. Init must be called first, since OpenConnection without a connection string clones the
 * connection of the mandant's main device; ErrorMessage carries the text of the last reported
 * failure back to the caller. Dispose releases the connection once and clears the mandant.
 */
using Sagede.OfficeLine.Data;
using Sagede.OfficeLine.Engine;
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;

namespace LordeTix.Beleggenerator
{
    public class Context : IDisposable
    {
        private Mandant _mandant;
        public Mandant Mandant => _mandant;
        public bool UseSageConnection { get; set; } = false;

        private DbConnection _connection;
        private bool _disposed;

        public DbConnection Connection => _connection;
        public string ErrorMessage { get; set; }

        public void Init(Mandant mandant, bool useSageConnection = false)
        {
            _mandant = mandant;
            UseSageConnection = useSageConnection;
        }

        /// <summary>
        /// Any connection already held is closed and disposed first, so a repeated call replaces
        /// it; a non-empty string opens a new SqlConnection instead of the cloned mandant
        /// connection.
        /// </summary>
        public void OpenConnection(string connectionString = null)
        {
            if (_connection != null)
            {
                _connection.Close();
                _connection.Dispose();
                _connection = null;
            }

            if (string.IsNullOrEmpty(connectionString))
            {
                _connection = ((GenericDevice)_mandant.MainDevice).ConnectionAdoNet.CloneRealConnection();
            }
            else
            {
                _connection = new SqlConnection(connectionString);
            }

            if (_connection.State != ConnectionState.Open)
            {
                _connection.Open();
            }
        }

        public void Dispose()
        {
            // The _disposed flag turns every Dispose call after the first into a no-op.
            if (!_disposed)
            {
                _mandant = null;
              
                if (_connection != null)
                {
                    _connection.Close();
                    _connection.Dispose();
                    _connection = null;
                }

                _disposed = true;
            }
        }
     }
}
