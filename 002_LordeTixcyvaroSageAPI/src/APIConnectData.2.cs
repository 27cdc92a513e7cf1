using System;
using System.Xml.Linq;

namespace LordeTix.cyvaro.SageAPI
{
    internal class APIConnectData
    {
        public String Database;
        public Int32 Mandant;
        public String User;
        public String Password;

        private APIConnectData(XElement node)
        {
            Database = StaticConvert.AsString(node.Attribute(XNamespace.None + "database")?.Value);
            Mandant = StaticConvert.AsInteger(node.Attribute(XNamespace.None + "mandant")?.Value);
            User = StaticConvert.AsString(node.Attribute(XNamespace.None + "user")?.Value);
            Password = StaticConvert.AsString(node.Attribute(XNamespace.None + "password")?.Value);
        }

        public static APIConnectData GetConnectData(String authToken)
        {
            if (string.IsNullOrEmpty(authToken))
            {
                return null;
            }

            XDocument xml = XDocument.Parse(JSONHelper.Decrypt(authToken));
            if (xml == null)
            {
                throw new ArgumentException("Invalid SageAPI-Connection data: no XML format");
            }
            XElement node = xml.Element(XNamespace.None + "connectionDataSageAPI");
            if (node == null)
            {
                throw new ArgumentException("Invalid SageAPI-Connection data: node not found");
            }

            return new APIConnectData(node);
        }
    }
}
