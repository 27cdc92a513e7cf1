/*
 * Turns an auth token into connection settings. The token goes through JSONHelper.Decrypt and is
 * parsed as XML, then the attributes of its connectionDataSageAPI root element are read into the
 * public fields.
 */
using System;
using System.Xml.Linq;
using Sagede.OfficeLine.Shared;

namespace LordeTix.cyvaro.SageAPI
{
    internal class APIConnectData
    {
        public string Database;
        public int Mandant;
        public string User;
        public string Password;

        /// <summary>
        /// A missing attribute reaches StaticConvert as null through the ?. operator, so no
        /// attribute is required here.
        /// </summary>
        private APIConnectData(XElement node)
        {
            Database = StaticConvert.AsString(node.Attribute(XNamespace.None + "database")?.Value);
            Mandant = StaticConvert.AsInteger(node.Attribute(XNamespace.None + "mandant")?.Value);
            User = StaticConvert.AsString(node.Attribute(XNamespace.None + "user")?.Value);
            Password = StaticConvert.AsString(node.Attribute(XNamespace.None + "password")?.Value);
        }
        /// <summary>
        /// Decrypt AuthToken and decode XDocument
        /// </summary>
        public static APIConnectData GetConnectData(string authToken)
        {
            // A null or empty token yields null instead of an exception, so callers must check the
            // result.
            if (String.IsNullOrEmpty(authToken)) return null;
            var xdoc = XDocument.Parse(JSONHelper.Decrypt(authToken));
            if (xdoc == null)
                throw new ArgumentException("Invalid SageAPI-Connection data: no XML format");
            var authTokenNode = xdoc.Element(XNamespace.None + "connectionDataSageAPI");
            if (authTokenNode == null)
                throw new ArgumentException("Invalid SageAPI-Connection data: node not found");
            return new APIConnectData(authTokenNode);
        }
    }
}
