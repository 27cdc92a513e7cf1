/*
 * Turns rows from a header table, and optionally a positions table, into saved Belege. The rows
 * are either fetched by a configured SQL query or passed in by the caller. Init must run first,
 * because it builds the BeleggeneratorConfig that every other method reads. BelegeErzeugen wraps
 * each header row in a BelegRow, groups rows into BelegKopf objects and calls BelegErzeugen once
 * per group. Each group is filled through FillBelegObjekt and FillPosition, validated and saved,
 * then followed by optional SQL commands, print flags and write-back of values into the caller's
 * tables, while instance counters and lists collect every saved Beleg.
 */
using Sagede.Core.Tools;
using Sagede.OfficeLine.Data;
using Sagede.OfficeLine.Data.Entities.Main;
using Sagede.OfficeLine.Wawi.BelegBasic;
using Sagede.OfficeLine.Shared;
using Sagede.OfficeLine.Wawi.BelegEngine;
using Sagede.OfficeLine.Wawi.LagerEngine;
using Sagede.OfficeLine.Wawi.Tools;
using Sagede.OfficeLine.Data.Devices.Main;
using Sagede.Shared.RealTimeData.Common;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Sagede.OfficeLine.Engine;
using System.Xml.Linq;
using System.Reflection;
using System.Drawing;
using System.Windows.Forms;
using System.Text;
using Sagede.OfficeLine.Data.Entities;

namespace LordeTix.Beleggenerator
{
    /// <summary>
    /// Uses Context, Connection and Mandant from its ContextObject base. Results from a run
    /// (counters, lists, the stored positions table) stay on the instance after BelegeErzeugen
    /// returns.
    /// </summary>
    internal class BelegGeneratorManager : ContextObject
    {
        /// <summary>
        /// Holds the Erfassungsart of the first Beleg saved by this instance, as an int. Later
        /// Belege never overwrite it, so it stays null until one save succeeds.
        /// </summary>
        public int? GenerierterBelegErfassungsart;

        /// <summary>
        /// Config
        /// </summary>
        public BeleggeneratorConfig Config { get; private set; }

        /// <summary>
        /// Variablen 
        /// </summary>
        public Dictionary<string, object> Variables { get; }

        /// <summary>
        /// Seriellen Parameter
        /// </summary>
        public NamedParameters SageParameters { get; }

        /// <summary>
        /// erzeugte BelHandles (bei Batch)
        /// </summary>
        public List<int> GenerierteBelIDs = new List<int>();

        /// <summary>
        /// erzeugte Belegnummern (bei Batch)
        /// </summary>
        public List<string> GenerierteBelegnummern = new List<string>();

        /// <summary>
        /// VorgangsHandle eines erzeugten Belegs (bei InEinemVorgang)
        /// </summary>
        private Dictionary<string, int> _vorgaenge;

        /// <summary>
        /// Anzahl erzeugter Belege
        /// </summary>
        public int GenerierteBelege { get; private set; }

        /// <summary>
        /// Quelldaten für Positionen
        /// </summary>
        private DataTable _positionen;

        /// <summary>
        /// Quelldaten Belegkopf
        /// </summary>
        DataTable _tableKopf;

        /// <summary>
        /// Quelldaten Positionen
        /// </summary>
        DataTable _tablePositionen;

        /// <summary>
        /// Typen, die einen Artikel zulassen
        /// </summary>
        private static HashSet<Positionstyp> _artikelPosTyp = new HashSet<Positionstyp> { Positionstyp.Artikel, Positionstyp.Alternativ, Positionstyp.Optional, Positionstyp.KeinArtikeltext };

        /// <summary>
        /// Initialisiert und erstellt Klasse BelegGeneratorManager
        /// </summary>
        /// <param name="context"></param>
        /// <param name="variables"></param>
        /// <param name="parameters"></param>
        public BelegGeneratorManager(Context context, Dictionary<string, object> variables, NamedParameters parameters = null)
         : base(context)
        {
            // The variables and the parameters are kept as given and passed to every placeholder
            // replacement later on. The parameters may be null.
            Variables = variables;
            SageParameters = parameters;
            
        }

        /// <summary>
        /// Liest die Konfiguration aus der XML-Datei
        /// </summary>
        /// <returns></returns>
        public bool Init(XDocument xmlDocument, bool hasPositionenTable)
        {
            // Konfiguration

            Config = new BeleggeneratorConfig(Variables, SageParameters, xmlDocument);
            // The result of Config.Init is passed straight back; hasPositionenTable goes through
            // unchanged. A false return leaves Config set to an object whose Init failed, and
            // every other method reads Config, so callers should stop there.
            if (!Config.Init(hasPositionenTable))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Ruft die SQL Datenquelle ab
        /// </summary>
        /// <returns></returns>
        public DataTable GetData()
        {
            string sql = string.Empty;

            // CommandText
            string cmd = ReplaceHelper.ReplaceParameterPlatzhalter(Config.BelegeCommand, Variables, SageParameters);
            // With a table name, the query is SELECT * with the READUNCOMMITTED table hint; the
            // command text becomes the WHERE clause and BelegeOrderFields the ORDER BY. Without a
            // table name, the command text is run as the complete statement. Example: table Imp,
            // command Status=0 and order fields A, B give SELECT * FROM Imp WITH (READUNCOMMITTED)
            // WHERE Status=0 ORDER BY A, B.
            if (!string.IsNullOrEmpty(Config.BelegeTableName))
            {
                string tableName = ReplaceHelper.ReplaceParameterPlatzhalter(Config.BelegeTableName, Variables, SageParameters);

                // SELECT
                sql = $"SELECT * FROM {tableName} WITH (READUNCOMMITTED)";
                if (!string.IsNullOrEmpty(cmd))
                {
                    sql += $" WHERE {cmd}";
                }

                // ORDER BY
                if (Config.BelegeOrderFields.Count > 0)
                {
                    StringBuilder sbOrderFields = new StringBuilder();
                    foreach (var f in Config.BelegeOrderFields)
                    {
                        if (sbOrderFields.Length > 0)
                        {
                            sbOrderFields.Append(", ");  
                        }

                        // Field names are appended as they stand, without brackets, so they must
                        // already be valid inside an ORDER BY clause.
                        sbOrderFields.Append(f.TableField);
                    }

                    if (sbOrderFields.Length > 0)
                    {
                        sql += $" ORDER BY {sbOrderFields.ToString()}";
                    }
                }
            }
            else
            {
                // Without a table name, the placeholder-replaced command is the whole SQL
                // statement, so it must return rows for the adapter to fill.
                sql = cmd;
            }

            TraceLog.LogVerbose("BelegQuery {0}", sql);
            // An empty statement here means neither a table name nor a command was configured.
            // Null is returned, and BelegeErzeugen reports that as a load failure.
            if (string.IsNullOrEmpty(sql))
            {
                TraceLog.LogError("Kein Belege Command oder Tabelle");
                return null;
            }

            // The connection is opened here with the configured connection string.
            // GetPositionenData then uses Connection as it is, and GetKto, ExecuteCommand and
            // GetTable open it only while it is still null.
            Context.OpenConnection(Config.ConnectionString);

            DataTable dataTable = new DataTable();
            using (DbCommand command = Connection.CreateCommand())
            {
                // fülle Werte
                command.CommandText = sql;

                // The data adapter comes from the provider factory of the open connection, so the
                // same code works for whichever ADO.NET provider the context opened. Fill loads
                // all result rows into memory at once.
                using (DbDataAdapter adapter = DbProviderFactories.GetFactory(Connection).CreateDataAdapter())
                {
                    adapter.SelectCommand = command;
                    adapter.Fill(dataTable);
                }
            }

            return dataTable;
        }

        /// <summary>
        /// Ruft die SQL Datenquelle für Positionen ab
        /// </summary>
        /// <returns></returns>
        public DataTable GetPositionenData(BelegRow belegeRow)
        {
            string sql = string.Empty;

            // CommandText
            string cmd = ReplaceHelper.ReplaceParameterPlatzhalter(Config.PositionenCommand, Variables, SageParameters);
            // Positions are tied to their header through PositionenBelegFields. Each entry maps a
            // column of the positions table to a header field, whose value is bound as a
            // parameter.
            bool hasBelegFields = Config.PositionenBelegFields.Count > 0;
            if (!string.IsNullOrEmpty(Config.PositionenTableName))
            {
                string tableName = ReplaceHelper.ReplaceParameterPlatzhalter(Config.PositionenTableName, Variables, SageParameters);

                // SELECT
                sql = $"SELECT * FROM {tableName} WITH (READUNCOMMITTED)";

                StringBuilder sbWhere = new StringBuilder();

                // Belegfelder
                foreach (var f in Config.PositionenBelegFields)
                {
                    if (sbWhere.Length > 0)
                    {
                        sbWhere.Append(" AND ");
                    }

                    // Example: a field with TableField Auftrag and BelegFeld Nr, plus the command
                    // Menge>0, yields WHERE ([Auftrag] = @Param_Nr) AND (Menge>0). Wrapping the
                    // command in parentheses keeps an OR inside it from escaping the AND.
                    sbWhere.Append($"([{f.TableField}] = @Param_{f.BelegFeld})");
                }

                // Command
                if (!string.IsNullOrEmpty(cmd))
                {
                    if (sbWhere.Length > 0)
                    {
                        sbWhere.Append(" AND ");
                    }

                    sbWhere.Append($"({cmd})");
                }

                // WHERE
                if (sbWhere.Length > 0)
                {
                    sql += $" WHERE {sbWhere.ToString()}";
                }

                // ORDER BY
                if (Config.PositionenOrderFields.Count > 0)
                {
                    StringBuilder sbOrderFields = new StringBuilder();
                    foreach (var f in Config.PositionenOrderFields)
                    {
                        if (sbOrderFields.Length > 0)
                        {
                            sbOrderFields.Append(", ");
                        }

                        sbOrderFields.Append(f.TableField);
                    }

                    if (sbOrderFields.Length > 0)
                    {
                        sql += $" ORDER BY {sbOrderFields.ToString()}";
                    }
                }
            }
            else
            {
                sql = cmd;
                // A raw command has no generated @Param_ markers, so no parameters are added, even
                // when PositionenBelegFields is configured.
                hasBelegFields = false;
            }

            TraceLog.LogVerbose("PositionenQuery {0}", sql);
            // Null is returned for an empty statement, and BelegErzeugen reports it as a positions
            // load failure.
            if (string.IsNullOrEmpty(sql))
            {
                TraceLog.LogError("Kein Positionen Command oder Tabelle");
                return null;
            }
            // This method does not open Connection; it uses the connection as it currently is.
            DataTable dataTable = new DataTable();
            using (DbCommand command = Connection.CreateCommand())
            {
                // fülle Werte
                command.CommandText = sql;
                if(hasBelegFields)
                {
                    foreach (var f in Config.PositionenBelegFields)
                    {
                        // One parameter per field is added, named to match the @Param_ markers
                        // built above. Each value comes from the header row through GetValueTable
                        // with its second argument true.
                        DBCommandHelper.AddParameter(command, $"@Param_{f.BelegFeld}", belegeRow.GetValueTable(f.BelegFeld, true), false);
                    }
                }

                using (DbDataAdapter adapter = DbProviderFactories.GetFactory(Connection).CreateDataAdapter())
                {
                    adapter.SelectCommand = command;
                    adapter.Fill(dataTable);
                }
            }

            return dataTable;
        }

        /// <summary>
        /// Ruft die Positionen über DataTable ab
        /// </summary>
        /// <returns></returns>
        public IEnumerable<DataRow> GetPositionenTable(BelegRow belegeRow)
        {
            // Filters the positions table that was passed to BelegeErzeugen in memory instead of
            // querying the database. A row belongs to the header when every PositionenBelegFields
            // column equals the header's value. With no such fields, every row matches, so each
            // header receives all positions.
            var res = new List<DataRow>();
            foreach (DataRow row in _positionen.Rows)
            {
                bool ok = true;
                foreach (var f in Config.PositionenBelegFields)
                {
                    var sourceValue = row[f.TableField];
                    var targetValue = belegeRow.GetValueTable(f.BelegFeld, true);
                    // object.Equals compares the boxed values, so the types must match as well as
                    // the values. A boxed Int32 5 does not equal a boxed Int64 5, and DBNull
                    // equals only DBNull.
                    if (!object.Equals(sourceValue, targetValue))
                    {
                        ok = false;
                        break;
                    }
                }

                if (ok)
                {
                    res.Add(row);
                }
            }

            return res;
        }

        /// <summary>
        /// erzeugt den Beleg
        /// </summary>
        /// <returns></returns>
        public bool BelegeErzeugen(DataTable tableKopf = null, DataTable tablePositionen = null)
        {
            // The fields keep only the tables the caller passed in, before GetData may replace the
            // local tableKopf. Writing SetTableValue results back therefore happens only for
            // caller-supplied tables.
            _tableKopf = tableKopf;
            _tablePositionen = tablePositionen;

            if (tableKopf == null)
            {
                tableKopf = GetData(); // Daten holen
            }
            // Reached with null when no table was passed and GetData found neither a command nor a
            // table name.
            if (tableKopf == null)
            {
                TraceLog.LogError("Daten konnten nicht gelanden werden.");
                return false;
            }

            TraceLog.LogVerbose("Belege erzeugen Kopf: {0} Zeilen", tableKopf.Rows.Count);
            // A supplied positions table is kept in _positionen. This switches BelegErzeugen from
            // one query per header to in-memory filtering.
            if (tablePositionen != null)
            {
                TraceLog.LogVerbose("Belege erzeugen Positionen: {0} Zeilen", tablePositionen.Rows.Count);
                _positionen = tablePositionen;
            }

            // BelegKopf Erstellen
            Dictionary<string, BelegKopf> beleglist = new Dictionary<string, BelegKopf>();
            int indexFortlaufend = 0;
            // Each header row becomes a BelegRow. The first row whose Init fails aborts the whole
            // run before any Beleg is saved.
            foreach (DataRow row in tableKopf.Rows)
            {
                var belegRow = new BelegRow(Config, row);
                if (!belegRow.Init()) { return false; }
                // With Zusammenfassen, rows that share a GroupKey are added to one BelegKopf and
                // become a single Beleg. Otherwise a running counter is the key, so every row
                // yields its own Beleg. Example: three rows with group keys A, B, A give two
                // Belege, the first holding rows one and three.
                if (Config.Zusammenfassen)
                {
                    if (beleglist.ContainsKey(belegRow.GroupKey))
                    {
                        beleglist[belegRow.GroupKey].Add(belegRow);
                    }
                    else
                    {
                        beleglist.Add(belegRow.GroupKey, new BelegKopf(Config, belegRow));
                    }
                }
                else
                {
                    beleglist.Add(indexFortlaufend.ToString(), new BelegKopf(Config, belegRow));
                    indexFortlaufend++;
                }
            }

            // _vorgaenge is created fresh for each run. It must exist before the loop, because
            // BelegErzeugen and FillBelegObjekt fill and read it when InEinemVorgang is set.
            if (Config.InEinemVorgang)
            {
                _vorgaenge = new Dictionary<string, int>();
            }

            // Belegerstellung
            foreach (BelegKopf belegKopf in beleglist.Values)
            {
                // The first failing BelegKopf stops the loop and returns false. Belege saved
                // before it remain saved, and their entries stay in the counters and lists.
                if (!BelegErzeugen(belegKopf))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// erzeugt einen Beleg
        /// </summary>
        /// <returns></returns>
        private bool BelegErzeugen(BelegKopf belegKopf)
        {
            // A failing BelegKopf.Init aborts this Beleg and, through the caller, the rest of the
            // run.
            if (!belegKopf.Init())
            {
                return false;
            }

            // positionen Lesen
            if (Config.PositionenLaden)
            {
                IEnumerable<DataRow> positionenTable;
                // Positions come from a query per header when no positions table was supplied, and
                // otherwise from filtering that table. Null from either path counts as a failure.
                if (_positionen == null)
                {
                    positionenTable = GetPositionenData(belegKopf.HeadRow)?.Rows.Cast<DataRow>(); // Daten holen
                }
                else
                {
                    positionenTable = GetPositionenTable(belegKopf.HeadRow); // Daten holen
                }
                if (positionenTable == null)
                {
                    TraceLog.LogError("Fehler Positionsdaten laden");
                    return false;
                }

                // Rows is cleared first, so only the loaded positions are filled into the Beleg.
                belegKopf.Rows.Clear();
                foreach (DataRow row in positionenTable)
                {
                    var belegRowPos = new BelegRow(Config, row);
                    if (!belegRowPos.Init()) { return false; }
                    belegKopf.Add(belegRowPos);
                }
            }

            // The flag chooses the VK or EK side from IsVK. The using block disposes the Beleg on
            // every return path, including the failure returns below.
            using (Beleg sageBeleg = new Beleg(Mandant, belegKopf.IsVK ? Erfassungsart.VKLieferung : Erfassungsart.EKLieferung, true))
            {
                if (!FillBelegObjekt(sageBeleg, belegKopf))
                {
                    return false;
                }

                // Benutzer
                sageBeleg.Bearbeiter = GetBenutzer(belegKopf);
                // Bearbeiter and StatusBearbeiter both come from GetBenutzer. The StatusBearbeiter
                // value is captured so it can be written back if saving changes it.
                sageBeleg.StatusBearbeiter = GetBenutzer(belegKopf);
                string statusBearbeiter = sageBeleg.StatusBearbeiter;

                // Beleg neu nummerieren
                sageBeleg.Renumber();
                // Renumbering and Calculate run after all positions were added and before Parken
                // and Validate, so validation sees the final position order and amounts.
                sageBeleg.Calculate(true);

                // Parken
                if (Config.Parken)
                {
                    // A parked Beleg is saved with Speichermode Geparkt. Its Speicherstatus then
                    // excludes it from the immediate accounting transfer below.
                    sageBeleg.Speichermode = BelegSpeicherstatus.Geparkt;
                }

                // Validation errors are logged and also copied into Context.ErrorMessage for the
                // caller; nothing is saved when validation fails.
                if (!sageBeleg.Validate())
                {
                    TraceLog.LogError("Fehler Belegobjekt validieren: {0}", sageBeleg.Errors.GetDescriptionSummary());
                    Context.ErrorMessage = sageBeleg.Errors.GetDescriptionSummary();
                    return false;
                }

                // Save(false) writes the Beleg. On failure the same error summary is logged and
                // copied into Context.ErrorMessage.
                if (!sageBeleg.Save(false))
                {
                    TraceLog.LogError("Fehler Belegobjekt speichern: {0}", sageBeleg.Errors.GetDescriptionSummary());
                    Context.ErrorMessage = sageBeleg.Errors.GetDescriptionSummary();
                    return false;
                }

                // If saving replaced StatusBearbeiter, the captured value is written back with a
                // parameterised UPDATE. The UPDATE targets the Belege table for this Erfassungsart
                // and is restricted to this BelID and Mandant. The comparison ignores case, so a
                // change only in letter case triggers no update.
                if (!string.Equals(statusBearbeiter, sageBeleg.StatusBearbeiter, StringComparison.OrdinalIgnoreCase))
                {
                    string qry = $"UPDATE {BelegeTable.get_Belege(sageBeleg.Erfassungsart, false)} SET StatusBearbeiter=@StatusBearbeiter WHERE BelID={sageBeleg.Handle} AND Mandant={Mandant.Id}";
                    Dictionary<string, object> statusParameter = new Dictionary<string, object>();
                    statusParameter.Add("@StatusBearbeiter", statusBearbeiter);
                    ExecuteCommand(qry, statusParameter);
                }

                if (Config.InEinemVorgang)
                {
                    // Only the first Beleg per A0Konto records its VorgangsHandle. FillBelegObjekt
                    // later attaches new Belege for the same account to that Vorgang while they
                    // have no VorgangsHandle of their own. Example: Belege for accounts K1, K2, K1
                    // give two Vorgänge, and the third Beleg joins the first one's.
                    if (!_vorgaenge.ContainsKey(sageBeleg.A0Konto))
                    {
                        _vorgaenge.Add(sageBeleg.A0Konto, sageBeleg.VorgangsHandle);
                    }
                }

                // Soforttransfer
                if (sageBeleg.FibuHandle == 0 && sageBeleg.Handle > 0 && sageBeleg.Speicherstatus != BelegSpeicherstatus.Geparkt
                    && Mandant.PropertyManager.PropertiesAllUsers.SchnittstelleRechnungswesenRechnungsuebergabe > 0)
                {
                    // The transfer to accounting, dated today, runs only for a saved, unparked
                    // Beleg that has no FibuHandle yet. It also requires the Mandant's
                    // invoice-transfer setting to be greater than zero.
                    sageBeleg.ReweUebergabe(DateTime.Today);
                }

                // BelegeAfterCommand
                if (!string.IsNullOrEmpty(Config.BelegeAfterCommand))
                {
                    // Placeholders are replaced in a fixed order: values of the saved Beleg first,
                    // then header-row values, then variables and parameters. The command runs
                    // after the save, once per Beleg.
                    string qry = ReplaceHelper.ReplacePlatzhalter(Config.BelegeAfterCommand, sageBeleg, null);
                    qry = ReplaceHelper.ReplaceBelegPlatzhalter(qry, belegKopf.HeadRow);
                    qry = ReplaceHelper.ReplaceParameterPlatzhalter(qry, Variables, SageParameters);
                    ExecuteCommand(qry);
                }

                // PositionenAfterCommand
                if (!string.IsNullOrEmpty(Config.PositionenAfterCommand))
                {
                    foreach (var row in belegKopf.Rows)
                    {
                        // The positions command runs once per position row. row.Position is the
                        // BelegPosition that FillPosition stored, so position placeholders refer
                        // to the saved position.
                        string qry = ReplaceHelper.ReplacePlatzhalter(Config.PositionenAfterCommand, sageBeleg, row.Position);
                        qry = ReplaceHelper.ReplaceBelegPlatzhalter(qry, belegKopf.HeadRow);
                        qry = ReplaceHelper.ReplacePositionPlatzhalter(qry, row);
                        qry = ReplaceHelper.ReplaceParameterPlatzhalter(qry, Variables, SageParameters);
                        ExecuteCommand(qry);
                    }
                }

                if (belegKopf.Druckprozess != null)
                {
                    // Print flags are set only for a Druckprozess greater than zero. Null, zero or
                    // negative values leave them untouched.
                    if (belegKopf.Druckprozess > 0)
                    {
                        DruckkennzeichenInit(sageBeleg.Handle, belegKopf.Druckprozess.Value, belegKopf.IsVK, GetBenutzer(belegKopf));
                    }
                }

                // SetTableValue
                if (_tableKopf != null && Config.HasBelegSetTableFields)
                {
                    // SetTableValue expressions write results back into the caller's header
                    // DataTable, not into the database. Each expression is placeholder-replaced
                    // like the after-commands, converted to the column type and stored through
                    // Converter.AsNull. Fields whose column is absent from the table are skipped
                    // without a message.
                    foreach (var f in Config.BelegeFields.Where(f => !string.IsNullOrEmpty(f.SetTableValue)))
                    {
                        if (_tableKopf.Columns.Contains(f.TableField))
                        {
                            string val = ReplaceHelper.ReplaceParameterPlatzhalter(
                                ReplaceHelper.ReplaceBelegPlatzhalter(
                                    ReplaceHelper.ReplacePlatzhalter(f.SetTableValue, sageBeleg, null), belegKopf.HeadRow),
                                Variables, SageParameters);

                            DataColumn dataColumn = _tableKopf.Columns[f.TableField];
                            object tableValue = Converter.AsNull(Converter.AsType(val, dataColumn.DataType));
                            belegKopf.HeadRow.Row[dataColumn] = tableValue;
                        }
                    }
                }

                if (_tablePositionen != null && Config.HasPositionSetTableFields)
                {
                    foreach (var f in Config.PositionenFields.Where(f => !string.IsNullOrEmpty(f.SetTableValue)))
                    {
                        if (_tablePositionen.Columns.Contains(f.TableField))
                        {
                            // For positions, each configured expression is evaluated once per
                            // position row, so position placeholders give a separate value for
                            // each row.
                            DataColumn dataColumn = _tablePositionen.Columns[f.TableField];
                            foreach (var row in belegKopf.Rows)
                            {
                                string val = ReplaceHelper.ReplaceParameterPlatzhalter(
                                    ReplaceHelper.ReplacePositionPlatzhalter(
                                        ReplaceHelper.ReplaceBelegPlatzhalter(
                                            ReplaceHelper.ReplacePlatzhalter(f.SetTableValue, sageBeleg, row.Position), belegKopf.HeadRow), row),
                                    Variables, SageParameters);

                                object tableValue = Converter.AsNull(Converter.AsType(val, dataColumn.DataType));
                                row.Row[dataColumn] = tableValue;
                            }
                        }
                    }
                }

                // The counter and both lists grow together, one entry per saved Beleg. The same
                // index in GenerierteBelIDs and GenerierteBelegnummern therefore refers to the
                // same Beleg.
                TraceLog.LogVerbose("Beleg erzeugt: BelID {0}, Belegnummer {1}", new object[] { sageBeleg.Handle.ToString(), sageBeleg.BelegnummerFormatiert });
                GenerierteBelege++;
                GenerierteBelIDs.Add(sageBeleg.Handle);
                GenerierteBelegnummern.Add(sageBeleg.BelegnummerFormatiert);

                if (!GenerierterBelegErfassungsart.HasValue)
                {
                    GenerierterBelegErfassungsart = (int)sageBeleg.Erfassungsart;
                }

                return true;
            }
        }

        /// <summary>
        /// Befüllt das Objekt Beleg mit Daten
        /// </summary>
        /// <param name="sageBeleg"></param>
        /// <param name="belegKopf"></param>
        /// <returns></returns>
        private bool FillBelegObjekt(Beleg sageBeleg, BelegKopf belegKopf)
        {
            bool initBeleg;
            // A positive handle loads an existing Beleg, but only when the configuration maps a
            // handle field. Otherwise a new Beleg is initialised with the Belegkennzeichen, the
            // Belegdatum and the year of the period that the period manager assigns to that date.
            // initBeleg records which path ran.
            if (Config.HasBelegeHandle && belegKopf.Handle != null && belegKopf.Handle > 0)
            {
                if (!sageBeleg.Load(belegKopf.Handle.Value))
                {
                    TraceLog.LogError("Fehler Belegobjekt {0} laden: {1}", new string[] { belegKopf.Handle.ToString(), sageBeleg.Errors.GetDescriptionSummary() });
                    Context.ErrorMessage = sageBeleg.Errors.GetDescriptionSummary();
                    return false;
                }
                initBeleg = false;
            }
            else
            {
                //belegObjekt initalisieren
                if (!sageBeleg.Initialize(belegKopf.Belegkennzeichen, Converter.AsDate(belegKopf.Belegdatum), (short)Mandant.PeriodenManager.Perioden.Date2Periode(Converter.AsDate(belegKopf.Belegdatum)).Jahr))
                {
                    TraceLog.LogError("Fehler Belegobjekt initialisieren: {0}", sageBeleg.Errors.GetDescriptionSummary());
                    Context.ErrorMessage = sageBeleg.Errors.GetDescriptionSummary();
                    return false;
                }
                initBeleg = true;
            }

            // Account, address, Vorgang and the obligatory surcharges, staggered discounts and
            // standard texts are set only on a new Beleg. A loaded Beleg keeps the values it
            // already has.
            if (initBeleg)
            {
                // Konto bei VK aus KHKAdresse
                if (string.IsNullOrEmpty(belegKopf.A0Konto) && belegKopf.IsVK && belegKopf.VKA0AdressNummer > 0)
                {
                    // For a sales Beleg without an account, the account is looked up from the
                    // address number through GetKto. An empty result leads into the Interessent
                    // branch below.
                    belegKopf.A0Konto = GetKto(belegKopf.VKA0AdressNummer.Value);
                }

                //wenn Kto nicht angegeben ist, dann Interessent anlegen
                if (string.IsNullOrEmpty(belegKopf.A0Konto))
                {
                    // Without any account, a sales Beleg is created for an Interessent. The
                    // address is set (0 when none is given), the Interessent template is read from
                    // a Mandant property, and A0Konto becomes the address number as text. A
                    // purchase Beleg without an account fails.
                    if (belegKopf.IsVK)
                    {
                        sageBeleg.VKIstInteressent = true;
                        sageBeleg.SetAdresse(belegKopf.VKA0AdressNummer.GetValueOrDefault());
                        string vorlage = Converter.AsString(Mandant.PropertyManager.GetValue(404));
                        if (!sageBeleg.SetInteressentenvorlage(vorlage))
                        {
                            TraceLog.LogError("Fehler Interessentenvorlage: {0}", sageBeleg.Errors.GetDescriptionSummary());
                            Context.ErrorMessage = sageBeleg.Errors.GetDescriptionSummary();
                            return false;
                        }

                        sageBeleg.A0Konto = belegKopf.VKA0AdressNummer.GetValueOrDefault().ToString();
                    }
                    else
                    {
                        TraceLog.LogError("Fehlendes Konto!");
                        return false;
                    }
                }
                else
                {
                    // A failed SetKonto aborts with the Beleg's error summary. For sales Belege
                    // with an address number, SetAdresse runs afterwards, so that address is the
                    // last one set.
                    if (!sageBeleg.SetKonto(belegKopf.A0Konto, false))
                    {
                        TraceLog.LogError("Fehler Konto: {0}", sageBeleg.Errors.GetDescriptionSummary());
                        Context.ErrorMessage = sageBeleg.Errors.GetDescriptionSummary();
                        return false;
                    }

                    if (belegKopf.IsVK && belegKopf.VKA0AdressNummer > 0)
                    {
                        sageBeleg.SetAdresse(belegKopf.VKA0AdressNummer.Value);
                    }
                }

                //setVorgang
                if (belegKopf.VorgangsHandle > 0)
                {
                    // An explicit VorgangsHandle from the header takes precedence. The
                    // InEinemVorgang lookup below applies only while VorgangsHandle is still 0.
                    sageBeleg.SetVorgangsHandle(belegKopf.VorgangsHandle.Value);
                }

                if (Config.InEinemVorgang && sageBeleg.VorgangsHandle == 0)
                {
                    // _vorgaenge holds the Vorgang of the first saved Beleg per account in this
                    // run. The first Beleg of an account therefore gets nothing from it.
                    if (_vorgaenge.ContainsKey(sageBeleg.A0Konto))
                    {
                        sageBeleg.SetVorgangsHandle(_vorgaenge[sageBeleg.A0Konto]);
                    }
                }

                // Zuschläge lesen
                sageBeleg.ReadObligatorischeZuschlaege();

                // Staffelrabatte lesen
                sageBeleg.ReadObligatorischeStaffelrabatte();

                // Standardtexte lesen
                sageBeleg.ReadStandardTexte(true);
            }

            //AbweichendesRechnungsKonto
            if (!string.IsNullOrEmpty(belegKopf.AbweichendesRechnungsKonto))
            {
                // From here on, header values are applied to new and loaded Belege alike.
                sageBeleg.SetAbweichendesRechnungsKonto(belegKopf.AbweichendesRechnungsKonto, true, true);
            }

            // ZKD
            if (!string.IsNullOrEmpty(belegKopf.Zkd))
            {
                // A failed SetZkd aborts. When the Beleg reports no error text, a message naming
                // the payment condition is used, so ErrorMessage is not left empty.
                if (!sageBeleg.SetZkd(belegKopf.Zkd))
                {
                    TraceLog.LogError($"Zahlungskondition {belegKopf.Zkd} konnte nicht gesetzt werden!");
                    Context.ErrorMessage = sageBeleg.Errors.GetDescriptionSummary();
                    if (string.IsNullOrEmpty(Context.ErrorMessage))
                    {
                        Context.ErrorMessage = $"Zahlungskondition '{belegKopf.Zkd}' konnte nicht gefunden werden.";
                    }
                    return false;
                }
            }

            // Projekt - nur VK
            if (belegKopf.IsVK && !string.IsNullOrEmpty(belegKopf.Projekt))
            {
                // Projekt is applied only on the sales side. On success, VKHatProjektUpdate is
                // set.
                if (!sageBeleg.SetProjekt(belegKopf.Projekt))
                {
                    TraceLog.LogError($"Projekt {belegKopf.Projekt} konnte nicht gesetzt werden!");
                    Context.ErrorMessage = sageBeleg.Errors.GetDescriptionSummary();
                    if (string.IsNullOrEmpty(Context.ErrorMessage))
                    {
                        Context.ErrorMessage = $"Projekt '{belegKopf.Projekt}' konnte nicht gefunden werden.";
                    }
                    return false;
                }
                sageBeleg.VKHatProjektUpdate = true;
            }

            // Währung
            if (!string.IsNullOrEmpty(belegKopf.Wkz) && Mandant.WaehrungsManager.IsFremdwaehrung(belegKopf.Wkz, -1))
            {
                // The currency is set only when IsFremdwaehrung reports the code as foreign. The
                // rate is applied only when it is positive; otherwise the Beleg's current rate
                // stays.
                sageBeleg.Wkz = belegKopf.Wkz;

                if (belegKopf.Fremdwaehrungskurs > 0)
                {
                    sageBeleg.Fremdwaehrungskurs = belegKopf.Fremdwaehrungskurs.Value;
                }
            }

            // Kopffelder
            sageBeleg.Aenderungsdatum = belegKopf.Aenderungsdatum ?? DateTime.Now;

            if (belegKopf.Liefertermin != null)
            {
                sageBeleg.Liefertermin = Converter.AsDate(belegKopf.Liefertermin);
                // Lieferwoche is the year of Liefertermin followed by its calendar week from
                // Converter.Kalenderwoche, joined as text and parsed as an integer. For example,
                // year Y and week 12 give the digits of Y followed by 12.
                sageBeleg.Lieferwoche = Converter.AsInteger($"{belegKopf.Liefertermin.Value.Year}{Converter.Kalenderwoche(Converter.AsDate(belegKopf.Liefertermin))}");
            }

            // Kopffelder Mapping
            foreach (FieldConfig field in Config.BelegeMappingFields)
            {
                // Sage Property suchen
                PropertyInfo property = sageBeleg.GetType().GetProperties().FirstOrDefault(p => p.Name.ToLower() == field.ObjectProperty);
                // Properties are matched by their lower-cased name against field.ObjectProperty,
                // so ObjectProperty must already be lower case to match. Strings go through
                // SetText for append and RTF handling; other types are set with the value GetValue
                // returns for the property type. DBNull leaves the property unchanged, and an
                // unknown property is only logged.
                if (property != null)
                {
                    object value = belegKopf.HeadRow.GetValue(field, property.PropertyType);
                    if (!Converter.IsDBNull(value))
                    {
                        if (property.PropertyType == typeof(string))
                        {
                            SetText(sageBeleg, property, value, field);
                        }
                        else
                        {
                            property.SetValue(sageBeleg, value);
                        }
                    }
                }
                else
                {
                    TraceLog.LogError($"Feld Beleg {field.ObjectProperty} nicht gefunden!");
                }
            }

            // Kopffelder Benutzerdefiniert
            foreach (FieldConfig field in Config.BelegeUserFields)
            {
                // User-defined fields receive the value without type conversion, because GetValue
                // gets a null type. They are matched by lower-cased name, and missing ones are
                // logged and skipped.
                object value = belegKopf.HeadRow.GetValue(field, null);
                if (!Converter.IsDBNull(value))
                {
                    // Sage Property suchen
                    UserDefinedField userDefinedField = sageBeleg.UserProperties.FirstOrDefault(p => p.Name.ToLower().Equals(field.ObjectProperty));
                    if (userDefinedField == null)
                    {
                        TraceLog.LogError($"Benutzerdefiniertes Feld Beleg {field.ObjectProperty} nicht gefunden!");
                    }
                    else
                    {
                        userDefinedField.Value = value;
                    }
                }
            }

            // positionen
            foreach (var row in belegKopf.Rows)
            {
                // Position bearbeiten
                if (Config.HasPositionHandle && row.Handle != null && row.Handle > 0)
                {
                    // A position handle is valid only on a loaded Beleg. On a new Beleg it aborts
                    // with an error in ErrorMessage.
                    if (initBeleg)
                    {
                        TraceLog.LogError($"Fehler vorhandene Position {row.Handle.GetValueOrDefault()} in neuem Beleg");
                        Context.ErrorMessage = $"Fehler vorhandene Position {row.Handle.GetValueOrDefault()} in neuem Beleg";
                        return false;
                    }

                    // The existing position is found by handle among the loaded positions and
                    // filled in place, without being added again.
                    BelegPosition sageBelegPosition = sageBeleg.Positionen.FirstOrDefault(p => p.Handle == row.Handle.GetValueOrDefault());
                    if (sageBelegPosition == null)
                    {
                        TraceLog.LogError($"Fehler Position {row.Handle.GetValueOrDefault()} nicht in Beleg vorhanden");
                        Context.ErrorMessage = $"Fehler Position {row.Handle.GetValueOrDefault()} nicht in Beleg vorhanden";
                        return false;
                    }

                    if (!FillPosition(sageBelegPosition, row, false))
                    {
                        return false;
                    }

                    continue;
                }

                // Rows without a handle always become new positions. A position is appended only
                // after FillPosition succeeds, so a failure leaves it unadded.
                BelegPosition sageBelegPositionNew = new BelegPosition(sageBeleg);
                if (!FillPosition(sageBelegPositionNew, row, true))
                {
                    return false;
                }

                sageBeleg.Positionen.Add(sageBelegPositionNew);
            }

            belegKopf.Beleg = sageBeleg;
            return true;
        }

        /// <summary>
        /// Befutllt die Positionen
        /// </summary>
        /// <returns></returns>
        private bool FillPosition(BelegPosition sageBelegPosition, BelegRow row, bool newPosition)
        {
            // New positions start with cleared storage entries and are initialised with the row's
            // Positionstyp, defaulting to KeinArtikeltext when the row has none. An article is set
            // only for the types in _artikelPosTyp, and only when the row names one.
            if (newPosition)
            {
                sageBelegPosition.Lagerplatz.Clear();

                // Positionstyp ermitteln
                Positionstyp posTyp = Positionstyp.KeinArtikeltext;
                if (row.Positionstyp != null)
                {
                    posTyp = (Positionstyp)row.Positionstyp.Value;
                }
                sageBelegPosition.Initialize(posTyp);

                // Artikel
                if (_artikelPosTyp.Contains(posTyp) && !string.IsNullOrEmpty(row.Artikelnummer)
                        && !sageBelegPosition.SetArtikel(row.Artikelnummer, row.AuspraegungsHandle))
                {
                    TraceLog.LogError("Fehler Position Artikel {0} setzen.", row.Artikelnummer);
                    Context.ErrorMessage = sageBelegPosition.Parent.Errors.GetDescriptionSummary();
                    return false;
                }
            }
            else if(!string.IsNullOrEmpty(row.Artikelnummer) 
                && !(string.Equals(row.Artikelnummer, sageBelegPosition.Artikelnummer) && row.AuspraegungsHandle == sageBelegPosition.AuspraegungsHandle))
            {
                // On an existing position, the article is set again only when the row names a
                // different article number or Auspraegung. An unchanged article keeps its current
                // position data.
                if (!sageBelegPosition.SetArtikel(row.Artikelnummer, row.AuspraegungsHandle))
                {
                    TraceLog.LogError($"Fehler Position {sageBelegPosition.Handle} Artikel {row.Artikelnummer} setzen.");
                    Context.ErrorMessage = sageBelegPosition.Parent.Errors.GetDescriptionSummary();
                    return false;
                }
            }

            // Artikelfelder

            if (_artikelPosTyp.Contains(sageBelegPosition.Positionstyp))
            {
                // Menge
                if (row.Menge != null)
                {
                    sageBelegPosition.Menge = row.Menge.Value;
                    // Without an explicit MengeBasis, the base quantity follows Menge; with one,
                    // the block below overwrites it. Example: Menge 5 and no MengeBasis give 5 and
                    // 5, while Menge 5 with MengeBasis 10 give 5 and 10.
                    if (row.MengeBasis == null)
                    {
                        sageBelegPosition.MengeBasis = row.Menge.Value;
                    }
                }

                // Basismenge
                if (row.MengeBasis != null)
                {
                    sageBelegPosition.MengeBasis = row.MengeBasis.Value;
                }

                // Einzelpreis
                if (row.Einzelpreis != null)
                {
                    sageBelegPosition.Einzelpreis = row.Einzelpreis.Value;
                    // Marking the price as manual keeps RefreshArtikelpreis at the end from
                    // replacing it.
                    sageBelegPosition.IstEinzelpreisManuell = true;
                }

                if(row.Liefertermin != null)
                {
                    sageBelegPosition.Liefertermin = Converter.AsDate(row.Liefertermin);
                    sageBelegPosition.Lieferwoche = Converter.AsInteger($"{row.Liefertermin.Value.Year}{Converter.Kalenderwoche(Converter.AsDate(row.Liefertermin))}");
                }

                // Memo
                if (!string.IsNullOrEmpty(row.Artikelmemo))
                {
                    StringBuilder sbMemo = new StringBuilder();
                    // The new memo goes on top: an optional line with the current time and the
                    // Anlagebenutzer, then the row's memo, then a blank line and the previous
                    // memo. Repeated runs on the same position therefore stack entries newest
                    // first.
                    if (!string.IsNullOrWhiteSpace(row.Beleg.Anlagebenutzer))
                    {
                        sbMemo.AppendFormat("[{0} {1}]", DateTime.Now, row.Beleg.Anlagebenutzer);
                        sbMemo.AppendLine();
                    }

                    sbMemo.AppendLine(row.Artikelmemo);
                    if (!string.IsNullOrEmpty(sageBelegPosition.Memo))
                    {
                        sbMemo.AppendLine();
                        sbMemo.Append(sageBelegPosition.Memo);
                    }

                    sageBelegPosition.Memo = sbMemo.ToString();
                }

                // Lager / Charge / Serien
                if ((row.PlatzID != null && row.PlatzID > 0) || !string.IsNullOrEmpty(row.Charge)
                    || !string.IsNullOrEmpty(row.Seriennummer))
                {
                    // Storage data is rebuilt when the row gives a place, a charge or serial
                    // numbers. An existing position drops its old storage entries first.
                    if (!newPosition)
                    {
                        sageBelegPosition.Lagerplatz.Clear();
                    }

                    LagerPosition lp = null;
                    if (row.PlatzID != null && row.PlatzID > 0)
                    {
                        // bestehende oder neue Position
                        if (sageBelegPosition.Lagerplatz.Count > 0)
                        {
                            // With a PlatzID, the first storage entry is reused, or a new one is
                            // added, and then pointed at the given place.
                            lp = sageBelegPosition.Lagerplatz[0];
                        }
                        else
                        {
                            lp = new LagerPosition();
                            sageBelegPosition.Lagerplatz.Add(lp, lp.Kurzbezeichnung);
                        }

                        lp.PlatzHandle = row.PlatzID.Value;
                    }
                    else if (sageBelegPosition.HatLagerfuehrung && sageBelegPosition.Lagerplatz.Count > 0)
                    {
                        // Without a PlatzID, a position with stock keeping reuses its first
                        // storage entry when one exists; otherwise lp stays null.
                        lp = sageBelegPosition.Lagerplatz[0];
                    }

                    if (lp != null)
                    {
                        lp.Menge = sageBelegPosition.Menge;
                        lp.MengeBasis = sageBelegPosition.MengeBasis;
                        // The place's short name is looked up for this Mandant. An unknown PlatzID
                        // is only logged, and the entry keeps its place handle.
                        LagerplaetzeItem lpItem = Mandant.MainDevice.Entities.Lagerplaetze.GetItem(lp.PlatzHandle, Mandant.Id);
                        if (lpItem != null)
                        {
                            lp.Kurzbezeichnung = lpItem.Kurzbezeichnung;
                        }
                        else
                        {
                            TraceLog.LogError($"LagerplatzID {lp.PlatzHandle} nicht gefunden!");
                        }
                    }

                    // Charge
                    if (!string.IsNullOrEmpty(row.Charge))
                    {
                        // A charge without a storage entry creates one with the position's
                        // quantities, so the charges always hang on a LagerPosition.
                        if (lp == null)
                        {
                            lp = new LagerPosition();
                            sageBelegPosition.Lagerplatz.Add(lp, lp.Kurzbezeichnung);
                            lp.Menge = sageBelegPosition.Menge;
                            lp.MengeBasis = sageBelegPosition.MengeBasis;
                        }

                        string[] chargen = row.Charge.Split('|');
                        // Without a '|', the whole text is one charge carrying the full entry
                        // quantity. With '|', the text is read as repeating triples of quantity,
                        // charge and expiry, and missing trailing parts give an empty charge or no
                        // expiry. Example: 10|C1||5|C2 yields 10 of C1 and 5 of C2, neither with
                        // an expiry given.
                        if (chargen.Length == 1)
                        {
                            //eine Charge
                            ChargenEintrag ce = new ChargenEintrag();
                            ce.Charge = row.Charge;
                            ce.Menge = lp.Menge;
                            lp.ChargenCollection = new ChargenEintragCollection();
                            lp.ChargenCollection.Add(ce);

                            // Verfallsdatum
                            if (row.Verfallsdatum != null)
                            {
                                // The expiry date is stored on the charge master record through
                                // ChargeAnlegen, keyed by the position's article number.
                                ChargeAnlegen(sageBelegPosition.Artikelnummer, ce.Charge, Converter.AsDate(row.Verfallsdatum));
                            }
                        }
                        else
                        {
                            //mehrere Chargen
                            int i = 0;
                            lp.ChargenCollection = new ChargenEintragCollection();
                            while (i * 3 < chargen.Length)
                            {
                                ChargenEintrag ce = new ChargenEintrag();
                                ce.Menge = Converter.AsDecimal(chargen[i * 3]);
                                if (chargen.Length > i * 3 + 1)
                                {
                                    ce.Charge = chargen[i * 3 + 1];
                                }
                                else
                                {
                                    ce.Charge = string.Empty;
                                }

                                lp.ChargenCollection.Add(ce);

                                // Verfall
                                DateTime? verfall = null;
                                if (chargen.Length > i * 3 + 2)
                                {
                                    verfall = Converter.AsDateTimeOrNull(chargen[i * 3 + 2]);
                                }
                                // A charge record is written only when both an expiry and a charge
                                // name exist.
                                if (verfall != null && !string.IsNullOrEmpty(ce.Charge))
                                {
                                    ChargeAnlegen(sageBelegPosition.Artikelnummer, ce.Charge, Converter.AsDate(verfall));
                                }

                                i++;
                            }
                        }
                    }

                    // Serien
                    if (!string.IsNullOrEmpty(row.Seriennummer))
                    {
                        string[] seriennummern = null;
                        // Separators are tried in the order comma, semicolon, pipe, and only the
                        // first one found is used. S1;S2;S3 gives three numbers, while S1,S2;S3
                        // gives S1 and S2;S3.
                        if (row.Seriennummer.Contains(","))
                        {
                            seriennummern = row.Seriennummer.Split(',');
                        }
                        else if (row.Seriennummer.Contains(";"))
                        {
                            seriennummern = row.Seriennummer.Split(';');
                        }
                        else if (row.Seriennummer.Contains("|"))
                        {
                            seriennummern = row.Seriennummer.Split('|');
                        }
                        else
                        {
                            seriennummern = new string[] { row.Seriennummer };
                        }

                        // When the row gives no Menge, or the position's Menge is zero, the
                        // quantity becomes the count of serial numbers. Example: three serial
                        // numbers and no Menge or MengeBasis set both to 3.
                        if (row.Menge == null || sageBelegPosition.Menge == decimal.Zero)
                        {
                            sageBelegPosition.Menge = seriennummern.Length;
                            if (row.MengeBasis == null)
                            {
                                sageBelegPosition.MengeBasis = seriennummern.Length;
                            }
                        }

                        // Basismenge
                        if (row.MengeBasis == null || sageBelegPosition.MengeBasis == decimal.Zero)
                        {
                            // A missing or zero base quantity likewise falls back to the serial
                            // number count.
                            sageBelegPosition.MengeBasis = seriennummern.Length;
                        }

                        if (lp == null)
                        {
                            lp = new LagerPosition();
                            sageBelegPosition.Lagerplatz.Add(lp, lp.Kurzbezeichnung);
                            lp.Menge = sageBelegPosition.Menge;
                            lp.MengeBasis = sageBelegPosition.MengeBasis;
                        }

                        // The entry's quantities are set again even when the entry already
                        // existed, because the serial number count may have just changed Menge.
                        // The serial number list is then replaced, not extended.
                        lp.Menge = sageBelegPosition.Menge;
                        lp.MengeBasis = sageBelegPosition.MengeBasis;
                        lp.SeriennummernEintraege = new SeriennummernEintragCollection();
                        foreach (var serie in seriennummern)
                        {
                            SeriennummernEintrag se = new SeriennummernEintrag();
                            se.Seriennummer = serie;
                            lp.SeriennummernEintraege.Add(se);
                        }
                    }
                }
                else if(sageBelegPosition.Lagerplatz.Count > 0)
                {
                    // Bestand!
                    LagerPosition lp = sageBelegPosition.Lagerplatz[0];
                    // Without new storage data, an existing first entry keeps its place but takes
                    // over the position's current Menge and MengeBasis.
                    if (lp != null)
                    {
                        lp.Menge = sageBelegPosition.Menge;
                        lp.MengeBasis = sageBelegPosition.MengeBasis;
                    }
                }
            }


            // Positionsfelder Mapping
            foreach (FieldConfig field in Config.PositionenMappingFields)
            {
                // Mapping fields apply only to the Positionstyp they are valid for. They use the
                // same lower-case property match and SetText path as the header fields.
                if (field.IsValid(sageBelegPosition.Positionstyp))
                {
                    // Sage Property suchen
                    PropertyInfo property = sageBelegPosition.GetType().GetProperties().FirstOrDefault(p => p.Name.ToLower() == field.ObjectProperty);
                    if (property != null)
                    {
                        object value = row.GetValue(field, property.PropertyType);
                        if (!Converter.IsDBNull(value))
                        {
                            if (property.PropertyType == typeof(string))
                            {
                                SetText(sageBelegPosition, property, value, field);
                            }
                            else
                            {
                                property.SetValue(sageBelegPosition, value);
                            }
                        }
                    }
                    else
                    {
                        TraceLog.LogError("Feld Position " + field.ObjectProperty + " nicht gefunden!");
                    }
                }
            }

            // Positionsfelder Benutzerdefiniert
            foreach (FieldConfig field in Config.PositionenUserFields)
            {
                if (field.IsValid(sageBelegPosition.Positionstyp))
                {
                    object value = row.GetValue(field, null);
                    if (!Converter.IsDBNull(value))
                    {
                        // Sage Property suchen
                        UserDefinedField userDefinedField = sageBelegPosition.UserProperties.FirstOrDefault(p => p.Name.ToLower().Equals(field.ObjectProperty));
                        if (userDefinedField == null)
                        {
                            TraceLog.LogError("Benutzerdefiniertes Feld Position " + field.ObjectProperty + " nicht gefunden!");
                        }
                        else
                        {
                            userDefinedField.Value = value;
                        }
                    }
                }
            }

            // Refreshdaten 
            sageBelegPosition.RefreshBasismenge(true, 2);
            // Quantities are refreshed after all fields are set. The article price is refreshed
            // only when no Einzelpreis was given, and Calculate then computes the position
            // amounts.
            sageBelegPosition.RefreshMenge(true, 2);
            if(!sageBelegPosition.IstEinzelpreisManuell)
            { 
                sageBelegPosition.RefreshArtikelpreis();
            }
            sageBelegPosition.Calculate();
            // The filled position is stored on the row, so the after-commands and SetTableValue
            // expressions can use it after the Beleg is saved.
            row.Position = sageBelegPosition;

            return true;
        }

        /// <summary>
        /// Ruft die Kontonummer ab
        /// </summary>
        /// <returns></returns>
        private string GetKto(int adresseID)
        {
            // Returns the Kto of the KHKKontokorrent row with this address, KtoArt 'D' and this
            // Mandant. ExecuteScalar yields the first column of the first row, so when several
            // rows match, only one account is returned.
            string sql = $"SELECT Kto FROM KHKKontokorrent WHERE Adresse={adresseID} AND KtoArt='D' AND Mandant={Mandant.Id}";

            // The connection is opened on demand, because this method can run with caller-supplied
            // tables when GetData never ran.
            if (Connection == null)
            {
                Context.OpenConnection(Config.ConnectionString);
            }

            using (DbCommand command = Connection.CreateCommand())
            {
                // fülle Werte
                command.CommandText = sql;

                return Converter.AsString(command.ExecuteScalar());
            }
        }

        /// <summary>
        /// Erstellt einen Charge
        /// </summary>
        /// <param name="artikelnummer"></param>
        /// <param name="charge"></param>
        /// <param name="verfallsdatum"></param>
        private void ChargeAnlegen(string artikelnummer, string charge, DateTime? verfallsdatum)
        {
            // Without an expiry date nothing is written. Otherwise the existing charge record for
            // this article and Mandant is updated, or a new one is created with an empty Langtext,
            // and it is saved with the given Verfallsdatum.
            if (verfallsdatum == null)
            {
                return;
            }

            ChargenItem chItem = Mandant.MainDevice.Entities.Chargen.GetItem(artikelnummer, charge, Mandant.Id);
            if(chItem == null)
            {
                chItem = Mandant.MainDevice.Entities.Chargen.CreateItem();
                chItem.Artikel = artikelnummer;
                chItem.Charge = charge;
                chItem.Mandant = Mandant.Id;
                chItem.Langtext = string.Empty;
            }
            chItem.Verfallsdatum = Converter.AsDate(verfallsdatum.Value);
            chItem.Save();
        }

        /// <summary>
        /// Führt einen Update oder Insert mit der Context.Connection aus
        /// </summary>
        /// <param name="qry"></param>
        private void ExecuteCommand(string qry, Dictionary<string, object> parameter = null)
        {
            // Empty statements are ignored, so callers can pass optional commands without checking
            // them first.
            if (string.IsNullOrEmpty(qry))
            {
                return;
            }

            TraceLog.LogVerbose("Führe Command aus :" + qry);

            // With UseSageConnection, the statement runs on the Mandant's own ADO.NET connection,
            // where each parameter's type comes from its value and null values are typed as
            // string. Otherwise it runs on Connection, opened on demand, with parameters added
            // through DBCommandHelper.
            if (Context.UseSageConnection)
            {
                IGenericCommand command = Mandant.MainDevice.ConnectionAdoNet.CreateSqlStringCommand(qry);
                if (parameter != null)
                {
                    foreach (var pair in parameter)
                    {
                        Type pType = pair.Value?.GetType() ?? typeof(string);
                        command.AppendInParameter(pair.Key, pType, pair.Value);
                    }
                }
                command.ExecuteNonQuery();
            }
            else
            {
                if (Connection == null)
                {
                    Context.OpenConnection(Config.ConnectionString);
                }

                using (DbCommand command = Connection.CreateCommand())
                {
                    command.CommandText = qry;

                    if (parameter != null)
                    {
                        foreach (var pair in parameter)
                        {
                            DBCommandHelper.AddParameter(command, pair.Key, pair.Value, false);
                        }
                    }

                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Führt einen Select mit der Context.Connection aus
        /// </summary>
        /// <param name="qry"></param>
        private DataTable GetTable(string qry, Dictionary<string, object> parameter = null)
        {
            // Returns null for an empty query, and otherwise a DataTable filled from Connection,
            // which is opened on demand. Unlike ExecuteCommand, it never uses the Mandant
            // connection.
            if (string.IsNullOrEmpty(qry))
            {
                return null;
            }

            TraceLog.LogVerbose("Hole DataTable :" + qry);

            if (Connection == null)
            {
                Context.OpenConnection(Config.ConnectionString);
            }

            using (DbCommand command = Connection.CreateCommand())
            {
                command.CommandText = qry;

                if (parameter != null)
                {
                    foreach (var pair in parameter)
                    {
                        DBCommandHelper.AddParameter(command, pair.Key, pair.Value, false);
                    }
                }

                using (DbDataAdapter adapter = DbProviderFactories.GetFactory(Connection).CreateDataAdapter())
                {
                    DataTable myDataTable = new DataTable();
                    adapter.SelectCommand = command;
                    adapter.Fill(myDataTable);
                    return myDataTable;
                }
            }
        }

        /// <summary>
        /// Druckkennzeichen setzen
        /// </summary>
        /// <param name="lBelID"></param>
        /// <param name="lDruckprozess"></param>
        /// <param name="bVK"></param>
        /// <param name="benutzer"></param>
        private void DruckkennzeichenInit(int lBelID, int lDruckprozess, bool bVK, string benutzer)
        {
            string sQuery;
            int lTyp;
            string sBelege;

            // The Typ stored in the print flag table is the VKLieferung or EKLieferung value. The
            // Belege table name follows the same VK/EK choice.
            if (bVK)
            {
                lTyp = (int)Erfassungsart.VKLieferung;
                sBelege = "KHKVKBelege";
            }
            else
            {
                lTyp = (int)Erfassungsart.EKLieferung;
                sBelege = "KHKEKBelege";
            }

            // erst Druckbelegekennzeichen löschen
            sQuery = "DELETE FROM KHKDruckbelegeKennzeichen " +
                        " WHERE BelID=" + lBelID.ToString() +
                        " AND Mandant=" + Mandant.Id.ToString() +
                        " AND Typ=" + lTyp.ToString();
            // Existing flags for this Beleg and Typ are deleted first, so repeated calls do not
            // add duplicate rows.
            ExecuteCommand(sQuery);

            Dictionary<string, object> parameter = new Dictionary<string, object>();
            // One flag row is copied for each row of the given Druckprozess with IstHauptbeleg<>0.
            // It gets Druckbeleg 0, Druckkennzeichen 6, today's date and the user, the last two
            // bound as parameters.
            sQuery = string.Format("INSERT INTO KHKDruckbelegeKennzeichen (BelID, Druckbeleg, Mandant, Typ, Druckindex, BerichtName, Warten, Exemplare, Druckkennzeichen, Datum, Mitarbeiter, DruckbelegTAN) " +
                    "SELECT {0} AS BelID, 0, {1} AS Mandant, {2} AS Typ, Druckindex, BerichtName, Warten, Exemplare, 6, @AktDatum AS Datum, @Mitarbeiter AS Mitarbeiter, TAN " +
                    "FROM KHKDruckprozesseDruckbelege2 " +
                    " WHERE DruckprozessTAN={3} AND IstHauptbeleg<>0", lBelID, Mandant.Id , lTyp, lDruckprozess);
            parameter.Add("@AktDatum", DateTime.Today);
            parameter.Add("@Mitarbeiter", benutzer);

            ExecuteCommand(sQuery, parameter);

            // Finally the Beleg row itself gets Status 1 and the Druckprozess number.
            sQuery = "UPDATE " + sBelege + " SET [Status]=1 , Druckprozess=" + lDruckprozess.ToString() +
                " WHERE BelID = " + lBelID.ToString() +
                " AND Mandant=" + Mandant.Id.ToString();
            ExecuteCommand(sQuery);
        }

        /// <summary>
        /// Druckprozess ausführen
        /// </summary>
        /// <param name="lBelID"></param>
        /// <param name="bVK"></param>
        /// <returns></returns>
        private void PrintDruckprozess(long lBelID, bool bVK)
        {
            int iDruckkennzeichen = 0;
            string sQuery;
            int lTyp;

            if (bVK)
            {
                lTyp = (int)Erfassungsart.VKLieferung;
            }
            else
            {
                lTyp = (int)Erfassungsart.EKLieferung;
            }

            // Reads this Beleg's flag rows with Druckkennzeichen 1 to 5, in Druckindex order.
            sQuery = "SELECT Druckbeleg, Druckindex, Warten, Druckkennzeichen FROM KHKDruckbelegeKennzeichen " +
                " WHERE BelID=" + lBelID.ToString() +
                " AND Druckkennzeichen BETWEEN 1 AND 5 " +
                " AND Mandant=" + Mandant.Id.ToString() +
                "   AND Typ=" + lTyp.ToString() + " ORDER BY Druckindex";

            using (DataTable myTable = GetTable(sQuery))
            {
                if (myTable != null)
                {
                    foreach (DataRow row in myTable.Rows)
                    {
                        int druckKennzeichen = Converter.AsInteger(row["Druckkennzeichen"]);
                        // Flags 1, 2 and 3 are mapped to 4, 5 and 6. Each row is then updated by
                        // BelID, Druckbeleg, Mandant and Typ with iDruckkennzeichen.
                        switch (druckKennzeichen)
                        {
                            case 1:
                                iDruckkennzeichen = 4;
                                break;
                            case 2:
                                iDruckkennzeichen = 5;
                                break;
                            case 3:
                                iDruckkennzeichen = 6;
                                break;
                            default:
                                break;
                        }
                        int iDruckbeleg = Converter.AsInteger(row["Druckbeleg"]);
                        sQuery = "UPDATE KHKDruckbelegeKennzeichen SET Druckkennzeichen=" + iDruckkennzeichen.ToString() +
                                " WHERE BelID=" + lBelID.ToString() +
                                " AND Druckbeleg=" + iDruckbeleg.ToString() +
                                " AND Mandant=" + Mandant.Id.ToString() +
                                " AND Typ=" + lTyp.ToString();
                        ExecuteCommand(sQuery);
                    }
                }
            }
        }

        /// <summary>
        /// Setzt den Text inklusive RTF-Feld
        /// </summary>
        /// <param name="targetObj"></param>
        /// <param name="property"></param>
        /// <param name="value"></param>
        /// <param name="field"></param>
        /// <param name="checkRTF"></param>
        private void SetText(object targetObj, PropertyInfo property, object value, FieldConfig field, bool checkRTF = true)
        {
            // Converts the value to text. The text is then either handed to SetRTFText or combined
            // with the current property value according to field.Append.
            string text = Converter.AsString(value);

            TraceLog.LogVerbose($"SetTextFeld property {property.Name} Text {text.Length} Zeichen, Append {field.Append.ToString()} AppendFormat <{field.AppendSeparator}>");

            // RTF-Feld
            if (checkRTF && MyConstants.RTF_Fields.Contains(property.Name))
            {
                // Properties listed in MyConstants.RTF_Fields go to SetRTFText. checkRTF is false
                // when SetRTFText calls back here, which stops the two methods from calling each
                // other endlessly.
                SetRTFText(targetObj, property, text, field);
                return;
            }

            //Append anhängen
            if (field.Append != FieldConfig.AppendMode.kein)
            {
                string originalText = Converter.AsString(property.GetValue(targetObj));
                TraceLog.LogVerbose($"OriginalText {originalText.Length} Zeichen");
                // Appending happens only when the property already has text, except in format
                // mode, which always formats. With separator '; ', old text A and new text B, vor
                // gives B; A and hinter gives A; B. In format mode the separator is a format
                // string with {0} for the old and {1} for the new text, so '{0} / {1}' gives A /
                // B.
                if (!string.IsNullOrEmpty(originalText) || field.Append == FieldConfig.AppendMode.format)
                {
                    switch (field.Append)
                    {
                        case FieldConfig.AppendMode.vor:
                            TraceLog.LogVerbose("Vor");
                            if (string.IsNullOrEmpty(text))
                            {
                                // In vor and hinter modes, an empty new text returns early and
                                // leaves the property unchanged.
                                return;
                            }
                            text = $"{text}{field.AppendSeparator}{originalText}";
                            break;
                        case FieldConfig.AppendMode.hinter:
                            TraceLog.LogVerbose("Hinter");
                            if (string.IsNullOrEmpty(text))
                            {
                                return;
                            }
                            text = $"{originalText}{field.AppendSeparator}{text}";
                            break;
                        case FieldConfig.AppendMode.format:
                            TraceLog.LogVerbose("Format");
                            if (!string.IsNullOrEmpty(field.AppendSeparator))
                            {
                                text = string.Format(field.AppendSeparator, originalText, text);
                            }
                            break;
                        default:
                            TraceLog.LogVerbose("Unbekannt");
                            break;
                    }
                }
            }

            TraceLog.LogVerbose($"Neuer Text {text.Length} Zeichen");
            // With Append kein, or with an empty original outside format mode, the new text simply
            // replaces the old one.
            property.SetValue(targetObj, text);
        }

        /// <summary>
        /// Setzt den RTF-Text
        /// </summary>
        /// <param name="targetObj"></param>
        /// <param name="property"></param>
        /// <param name="text"></param>
        /// <param name="field"></param>
        private void SetRTFText(object targetObj, PropertyInfo property, string text, FieldConfig field)
        {
            TraceLog.LogVerbose($"SetRTFText property {property.Name} Text {text.Length} Zeichen, Append {field.Append.ToString()} " 
                + $"AppendFormat <{field.AppendSeparator}> Fett {field.Bold} Kursiv {field.Italic} Unterstrichen {field.Underline}");

            // The bold, italic and underline flags are combined into one FontStyle. A full Font is
            // built only when both a font name and a positive size are configured.
            FontStyle fontStyle = FontStyle.Regular;
            if (field.Bold)
            {
                fontStyle |= FontStyle.Bold;
            }
            if (field.Italic)
            {
                fontStyle |= FontStyle.Italic;
            }
            if (field.Underline)
            {
                fontStyle |= FontStyle.Underline;
            }

            Font font = null;
            if (!string.IsNullOrEmpty(field.Font))
            {
                if (field.FontSize.HasValue)
                {
                    if (field.FontSize.Value > 0)
                    {
                        font = new Font(field.Font, (float)field.FontSize.Value, fontStyle);
                    }
                }
            }

            // Original RTF
            string originalRTF = null;
            // The formatted text lives in a companion property named like the plain one plus Rtf.
            // When that property is empty and no formatting is configured, plain SetText is used
            // with checkRTF false.
            PropertyInfo rtfFeld = targetObj.GetType().GetProperty(property.Name + "Rtf");
            if (rtfFeld != null)
            {
                originalRTF = (string)rtfFeld.GetValue(targetObj);

                if (string.IsNullOrEmpty(originalRTF) && font == null && fontStyle == FontStyle.Regular)
                {
                    SetText(targetObj, property, text, field, false);
                    return;
                }
            }

            string myRtf = null;
            string originalText = Converter.AsString(property.GetValue(targetObj));

            using RichTextBox myRtb = new RichTextBox();
            // A RichTextBox edits the RTF. An empty original starts from the RTF of an empty plain
            // text; otherwise the stored RTF is loaded.
            if (string.IsNullOrEmpty(originalRTF))
            {
                myRtb.Rtf = ConversionHelper.PlainTextToRtf(string.Empty);
            }
            else
            {
                myRtb.Rtf = originalRTF;
            }

            //Append anhängen
            switch (field.Append)
            {
                case FieldConfig.AppendMode.kein:
                    TraceLog.LogVerbose("Kein Append");
                    // In kein mode, all content is replaced by the new text, with the font or
                    // style applied to the whole selection. When only a style is set, the current
                    // selection font is reused with that style.
                    myRtb.SelectAll();
                    if (font != null)
                    {
                        myRtb.SelectionFont = font;
                    }
                    else if (fontStyle != FontStyle.Regular)
                    {
                        myRtb.SelectionFont = new Font(myRtb.SelectionFont, fontStyle);
                    }
                    myRtb.SelectedText = text;
                    myRtf = myRtb.Rtf;
                    break;
                case FieldConfig.AppendMode.vor:
                    TraceLog.LogVerbose("Vor");

                    if (string.IsNullOrEmpty(text))
                    {
                        return;
                    }

                    // In vor mode, the text and the separator are inserted at the start with the
                    // chosen formatting. The plain property is rebuilt alongside as new text,
                    // separator, old text.
                    myRtb.SelectionStart = 0;
                    myRtb.SelectionLength = 0;
                    if (font != null)
                    {
                        myRtb.SelectionFont = font;
                    }
                    else if (fontStyle != FontStyle.Regular)
                    {
                        myRtb.SelectionFont = new Font(myRtb.SelectionFont, fontStyle);
                    }
                    myRtb.SelectedText = text + field.AppendSeparator;
                    myRtf = myRtb.Rtf;

                    text = $"{text}{field.AppendSeparator}{originalText}";
                    break;
                case FieldConfig.AppendMode.hinter:
                    TraceLog.LogVerbose("Hinter");
                    if (string.IsNullOrEmpty(text))
                    {
                        return;
                    }
                    myRtb.SelectAll();
                    // Moving SelectionStart to the end of a full selection puts the caret after
                    // the last character, so hinter appends the separator and text there.
                    myRtb.SelectionStart = myRtb.SelectionStart + myRtb.SelectionLength;
                    myRtb.SelectionLength = 0;
                    if (font != null)
                    {
                        myRtb.SelectionFont = font;
                    }
                    else if (fontStyle != FontStyle.Regular)
                    {
                        myRtb.SelectionFont = new Font(myRtb.SelectionFont, fontStyle);
                    }
                    myRtb.SelectedText = field.AppendSeparator + text;
                    myRtf = myRtb.Rtf;
                    text = $"{originalText}{field.AppendSeparator}{text}";
                    break;
                case FieldConfig.AppendMode.format:
                    TraceLog.LogVerbose("Format");
                    if (!string.IsNullOrEmpty(field.AppendSeparator))
                    {
                        // In format mode, everything is replaced with the formatted result, the
                        // same string the plain property receives.
                        text = string.Format(field.AppendSeparator, originalText, text);
                    }
                    myRtb.SelectAll();
                    if (font != null)
                    {
                        myRtb.SelectionFont = font;
                    }
                    else if (fontStyle != FontStyle.Regular)
                    {
                        myRtb.SelectionFont = new Font(myRtb.SelectionFont, fontStyle);
                    }
                    myRtb.SelectedText = text;
                    myRtf = myRtb.Rtf;
                    break;
                default:
                    TraceLog.LogVerbose("Unbekannt");
                    break;
            }

            // Both the plain text property and its Rtf companion are written, so the two hold the
            // same content.
            property.SetValue(targetObj, text);
            rtfFeld.SetValue(targetObj, myRtf);
        }

        /// <summary>
        /// ermittelt den Benutzer
        /// </summary>
        /// <param name="beleg"></param>
        /// <returns></returns>
        private string GetBenutzer(BelegKopf beleg)
        {
            // The header's Anlagebenutzer takes precedence; when it is empty, the name of the
            // Mandant's current user is used.
            if (string.IsNullOrEmpty(beleg.Anlagebenutzer))
            {
                return Mandant.Benutzer.Name;
            }
            return beleg.Anlagebenutzer;
        }
    }
}
