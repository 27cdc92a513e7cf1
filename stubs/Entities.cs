// Stand-in for the host (not the real SDK): the host's entities over their tables in the stand-in database.
using System;
using Sagede.OfficeLine.Data;
using Sagede.OfficeLine.Data.Devices.Main.Entity;
using Sagede.OfficeLine.Data.Entities.Main;

namespace Sagede.OfficeLine.Data.Devices.Main
{
    public class Entities
    {
        internal Entities(GenericDevice device)
        {
            Kontokorrent = new KontokorrentEntity(device.ConnectionAdoNet);
            Lagerplaetze = new LagerplaetzeEntity(device.ConnectionAdoNet);
            Chargen = new ChargenEntity(device.ConnectionAdoNet);
        }

        public KontokorrentEntity Kontokorrent { get; }
        public LagerplaetzeEntity Lagerplaetze { get; }
        public ChargenEntity Chargen { get; }
    }
}

namespace Sagede.OfficeLine.Data.Devices.Main.Entity
{
    public class KontokorrentEntity
    {
        private readonly AdoNetConnection _connection;
        internal KontokorrentEntity(AdoNetConnection connection) => _connection = connection;

        /// <summary>The account, or null where it does not exist.</summary>
        public KontokorrentItem GetItem(string kto, short mandant)
        {
            var flag = _connection.Scalar("SELECT Preiskennzeichen FROM KHKKontokorrent WHERE Kto = @k AND Mandant = @m", ("@k", kto), ("@m", mandant));
            return flag == null ? null : new KontokorrentItem { Kto = kto, Preiskennzeichen = Convert.ToInt64(flag) != 0 };
        }
    }

    public class LagerplaetzeEntity
    {
        private readonly AdoNetConnection _connection;
        internal LagerplaetzeEntity(AdoNetConnection connection) => _connection = connection;

        public LagerplaetzeItem GetItem(int platzId, short mandant)
        {
            var rows = _connection.Table("SELECT Kurzbezeichnung FROM KHKLagerplaetze WHERE PlatzID = @p AND Mandant = @m", ("@p", platzId), ("@m", mandant)).Rows;
            return rows.Count == 0 ? null : new LagerplaetzeItem { PlatzID = platzId, Kurzbezeichnung = Convert.ToString(rows[0][0]) };
        }
    }

    public class ChargenEntity
    {
        private readonly AdoNetConnection _connection;
        internal ChargenEntity(AdoNetConnection connection) => _connection = connection;

        public ChargenItem GetItem(string artikel, string charge, short mandant)
        {
            var rows = _connection.Table("SELECT Verfallsdatum, Langtext FROM KHKChargen WHERE Artikelnummer = @a AND Charge = @c AND Mandant = @m", ("@a", artikel), ("@c", charge), ("@m", mandant)).Rows;
            if (rows.Count == 0) return null;
            return new ChargenItem(_connection) { Artikel = artikel, Charge = charge, Mandant = mandant, Langtext = Convert.ToString(rows[0][1]), Verfallsdatum = Convert.ToDateTime(rows[0][0]) };
        }

        public ChargenItem CreateItem() => new ChargenItem(_connection);
    }
}

namespace Sagede.OfficeLine.Data.Entities.Main
{
    public class KontokorrentItem
    {
        public string Kto { get; set; }
        public bool Preiskennzeichen { get; set; }
    }

    public class LagerplaetzeItem
    {
        public int PlatzID { get; set; }
        public string Kurzbezeichnung { get; set; }
    }

    public class ChargenItem
    {
        private readonly AdoNetConnection _connection;
        internal ChargenItem(AdoNetConnection connection) => _connection = connection;

        public string Artikel { get; set; }
        public string Charge { get; set; }
        public short Mandant { get; set; }
        public string Langtext { get; set; }
        public DateTime Verfallsdatum { get; set; }

        public void Save() => _connection.Execute("INSERT OR REPLACE INTO KHKChargen (Artikelnummer, Charge, Mandant, Verfallsdatum, Langtext) VALUES (@a, @c, @m, @v, @l)",
            ("@a", Artikel), ("@c", Charge), ("@m", Mandant), ("@v", Verfallsdatum.ToString("yyyy-MM-dd")), ("@l", Langtext));
    }
}
