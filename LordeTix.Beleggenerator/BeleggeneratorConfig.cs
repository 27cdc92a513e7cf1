/*
 * Reads a Beleggenerator XML configuration into flags, table and query settings, and field lists
 * for Belege and optional Positionen. The constructor only stores the document, so Init must run
 * before the properties are used; until then every list and handle field is null. Init walks the
 * root, then the Belege node, then the Positionen node, setting the shared _XMLElement to each
 * node before reading that node's attributes, and builds one FieldConfig per Feld element. It then
 * filters those fields into derived lists and decides whether positions are loaded and whether
 * documents are combined.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Sagede.Shared.RealTimeData.Common;

namespace LordeTix.Beleggenerator
{
    class BeleggeneratorConfig: ConfigBase
    {
        #region Variables
        /// <summary>
        /// The document passed to the constructor; Init reads from it and nothing replaces it.
        /// </summary>
        XDocument _XMLConfig;

        #endregion Variables

        #region Properties

        public bool Zusammenfassen { get; private set; }

        public bool InEinemVorgang { get; private set; }

        public bool Parken { get; private set; }

        public string ConnectionString { get; private set; }

        public string BelegeTableName { get; private set; }

        public string BelegeCommand    { get; private set; }

        public string BelegeAfterCommand    { get; private set; }

        public string PositionenTableName { get; private set; }

        public string PositionenCommand { get; private set; }

        public string PositionenAfterCommand { get; private set; }

        /// <summary>
        /// Every non-handle field from Belege and then Positionen, in document order.
        /// </summary>
        public List<FieldConfig> Fields { get; private set; }

        public List<FieldConfig> BelegeFields { get; private set; }

        public List<FieldConfig> BelegeMappingFields { get; private set; }

        public List<FieldConfig> BelegeUserFields { get; private set; }

        public List<FieldConfig> BelegeOrderFields { get; private set; }

        public List<FieldConfig> PositionenFields { get; private set; }

        public List<FieldConfig> PositionenMappingFields { get; private set; }

        public List<FieldConfig> PositionenBelegFields { get; private set; }

        public List<FieldConfig> PositionenUserFields { get; private set; }

        public List<FieldConfig> PositionenOrderFields { get; private set; }

        public bool PositionenLaden { get; private set; }

        public List<FieldConfig> GruppierenFields { get; private set; }

        /// <summary>
        /// The Belege field whose ObjectProperty equals lowercase handle; if several match, the
        /// last one wins, and it never enters Fields.
        /// </summary>
        public FieldConfig BelegHandleField { get; private set; }

        public FieldConfig PositionHandleField { get; private set; }

        public bool HasBelegeHandle { get { return BelegHandleField != null; } }

        public bool HasPositionHandle { get { return PositionHandleField != null; } }

        /// <summary>
        /// True when at least one Belege field has a non-empty SetTableValue; BelegeFields is null
        /// before a successful Init, so reading this earlier throws.
        /// </summary>
        public bool HasBelegSetTableFields { get { return BelegeFields.Any(f => !string.IsNullOrEmpty(f.SetTableValue)); } }

        public bool HasPositionSetTableFields { get { return PositionenFields.Any(f => !string.IsNullOrEmpty(f.SetTableValue)); } }

        #endregion Properties

        /// <summary>
        /// Only stores the document; no parsing happens until Init.
        /// </summary>
        public BeleggeneratorConfig(Dictionary<string, object> variables, NamedParameters parameters, XDocument config) : base(variables, parameters, null)
        {
            _XMLConfig = config;
        }

        public bool Init(bool hasPositionTable)
        {
            XElement XMLRoot = _XMLConfig.Element(MyConstants.XML_NameSpace + "Beleggenerator");
            // Without the root node Init logs and returns false before any property is set.
            if (XMLRoot == null)
            {
                TraceLog.LogError("Config hat keinen Beleggenerator-Knoten!");
                return false;
            }

            _XMLElement = XMLRoot;

            InEinemVorgang = Converter.AsBoolean(GetElementAttribute("InEinemVorgang", null));
            Parken = Converter.AsBoolean(GetElementAttribute("Parken", null));
            ConnectionString = GetElementAttribute("DatenbankVerbindung", null);

            // Only the first Belege element is read; if there is none, Init fails with the
            // root-level flags already set.
            XElement belegeRoot = XMLRoot.Elements("Belege").FirstOrDefault();
            if (belegeRoot == null)
            {
                TraceLog.LogError("Config hat keinen Belege-Knoten!");
                return false;
            }

            // Created only after both required nodes are found, so it stays null when Init fails
            // earlier.
            Fields = new List<FieldConfig>();

            _XMLElement = belegeRoot;
            BelegeTableName = Converter.AsString(GetElementAttribute("Tabelle", null)).Trim();
            BelegeCommand = Converter.AsString(GetElementAttribute("Abfrage", null)).Trim();
            BelegeAfterCommand = Converter.AsString(GetElementAttribute("Skript", null)).Trim();
            BelegeFields = new List<FieldConfig>();

            foreach (XElement field in belegeRoot.Elements("Feld"))
            {
                FieldConfig f = new FieldConfig(_variables, _parameters, field);
                // One failing field aborts the whole Init with false, leaving the lists built so
                // far partly filled.
                if (!f.Init())
                { return false; }

                BelegeFields.Add(f);

                // The comparison is case-sensitive against handle, so an ObjectProperty of Handle
                // would become an ordinary field.
                if ("Handle".ToLower().Equals(f.ObjectProperty))
                {
                    BelegHandleField = f;
                }
                else
                {
                    Fields.Add(f);
                }
            }

            BelegeMappingFields = BelegeFields.Where(f => f.IsObjectMapping).ToList();
            // GruppierenFields comes from Belege fields only; Zusammenfassen below depends on its
            // count.
            GruppierenFields = BelegeFields.Where(f => f.Gruppieren).ToList();
            BelegeUserFields = BelegeFields.Where(f => f.IsUserFeld).ToList();
            // Sorted ascending by Order.Value, so orders 3, 1, 2 come out as 1, 2, 3.
            BelegeOrderFields = BelegeFields.Where(f => f.IsOrderFeld).OrderBy(f => f.Order.Value).ToList();

            XElement positionenRoot = XMLRoot.Elements("Positionen").FirstOrDefault() ?? new XElement("Positionen");
            // The Positionen node is optional. Without it, an empty one stands in: the lists are empty
            // and the names blank, although PositionenLaden can still become true through hasPositionTable.
            if (positionenRoot != null)
            {
                _XMLElement = positionenRoot;
                PositionenTableName = Converter.AsString(GetElementAttribute("Tabelle", null)).Trim();
                PositionenCommand = Converter.AsString(GetElementAttribute("Abfrage", null)).Trim();
                PositionenAfterCommand = Converter.AsString(GetElementAttribute("Skript", null)).Trim();
                PositionenFields = new List<FieldConfig>();

                foreach (XElement field in positionenRoot.Elements("Feld"))
                {
                    FieldConfig f = new FieldConfig(_variables, _parameters, field);
                    if (!f.Init())
                    { return false; }

                    PositionenFields.Add(f);

                    // Same handle rule as for Belege; position fields other than the handle are
                    // appended to Fields after all Belege fields.
                    if ("Handle".ToLower().Equals(f.ObjectProperty))
                    {
                        PositionHandleField = f;
                    }
                    else
                    {
                        Fields.Add(f);
                    }
                }

                PositionenMappingFields = PositionenFields.Where(f => f.IsObjectMapping).ToList();
                // Position fields that refer to a Belege field.
                PositionenBelegFields = PositionenFields.Where(f => f.HasBelegFeld).ToList();
                PositionenUserFields = PositionenFields.Where(f => f.IsUserFeld).ToList();
                PositionenOrderFields = PositionenFields.Where(f => f.IsOrderFeld).OrderBy(f => f.Order.Value).ToList();
            }

            // Any one source turns loading on: hasPositionTable false, Tabelle blank and a
            // non-empty Abfrage still give true.
            PositionenLaden = hasPositionTable || !string.IsNullOrEmpty(PositionenTableName) || !string.IsNullOrEmpty(PositionenCommand);
            // Combining needs no position loading and at least one Gruppieren field:
            // PositionenLaden false with two Gruppieren fields gives true, while any position
            // source forces false.
            Zusammenfassen = !PositionenLaden && GruppierenFields.Count > 0;

            // True only when every field initialised and both required nodes were found.
            return true;
        }
    }
}
