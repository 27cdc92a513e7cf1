/*
 * Bundles a Mandant with an optional database connection and an optional application date and
 * year. OpenConnection replaces any earlier connection. It takes either a clone of the Mandant's
 * main device connection or a new SQL Server connection built from a string. Dispose closes the
 * connection and drops the Mandant; afterwards Mandant is null, MandantID is 0 and SageBenutzer is
 * null.
 */
using Sagede.OfficeLine.Data;
using System;
using System.Data.Common;
using Sagede.OfficeLine.Engine;

namespace LordeTix.cyvaro.SageAPI
{
    public class Context : IDisposable
    {
        #region fields

        Mandant _mandant;
        DbConnection _connection;
        DateTime? _applicationDate;
        int? _applicationYear;
        /// <summary>
        /// Makes a second Dispose call do nothing.
        /// </summary>
        bool _disposed;

        #endregion

        #region constructors

        public Context(Mandant mandant, DateTime? applicationDate = null, int? applicationYear = null)
        {
            Init(mandant);
            this._applicationDate = applicationDate;
            this._applicationYear = applicationYear;
        }






        #endregion

        #region properties

        public string ErrorMessage { get; set; }

        public bool UseSageConnection { get; set; }

        public Mandant Mandant
        {
            get { return _mandant; }
        }

        public DbConnection Connection
        {
            get { return _connection; }
        }

        public DateTime? ApplicationDate
        {
            get { return _applicationDate; }
        }

        public int? ApplicationYear
        {
            get { return _applicationYear; }
        }

        #endregion

        #region methods

        #region availabilitycheck

        /// <summary>
        /// Initializes instance.
        /// </summary>
        public void Init(Mandant mandant, bool useSageConnection = false)
        {
            // Can be called again to switch Mandant; it leaves any open connection in place, and
            // UseSageConnection is only stored here.
            _mandant = mandant;
            UseSageConnection = useSageConnection;
        }

        public void OpenConnection(string connectionString = null)
        {
            // A connection from an earlier call is closed and disposed first, so only one is held
            // at a time.
            if (_connection != null)
            {
                _connection.Close();
                _connection.Dispose();
                _connection = null;
            }

            if (string.IsNullOrEmpty(connectionString))
            {
                // The cast requires the Mandant's main device to be a GenericDevice; any other
                // device type makes it throw.
                _connection = ((GenericDevice)_mandant.MainDevice).ConnectionAdoNet.CloneRealConnection();
            }
            else
            {
                _connection = new System.Data.SqlClient.SqlConnection(connectionString);
            }

            // A connection that is already open is used as it is rather than opened again.
            if (_connection.State != System.Data.ConnectionState.Open)
            {
                _connection.Open();
            }
        }

        public string SageBenutzer
        {
            get { return Mandant?.Benutzer?.Name; }
        }

        public short MandantID
        {
            // 0 when no Mandant is set, including after Dispose.
            get { return Mandant?.Id ?? 0; }
        }

        #endregion

        #region dispose

        public void Dispose()
        {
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

        #endregion

        #endregion

    }

}
