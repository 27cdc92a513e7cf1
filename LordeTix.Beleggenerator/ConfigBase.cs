/*
 * Base for configuration readers that take attribute values from one XML element and expand
 * placeholders in them using a shared variable dictionary and named parameters. The element must
 * be set before GetElementAttribute runs, since the constructor accepts null.
 */
using Sagede.Shared.RealTimeData.Common;
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace LordeTix.Beleggenerator
{
    internal abstract class ConfigBase
    {
        protected XElement _XMLElement;
        protected Dictionary<string, object> _variables;
        protected NamedParameters _parameters;

        protected ConfigBase(Dictionary<string, object> variables, NamedParameters parameters, System.Xml.Linq.XElement xmlElement=null)
        {
            _variables = variables;
            _parameters = parameters;
            _XMLElement = xmlElement;
        }
        
        /// <summary>
        /// Falls back to attribute2 when the first attribute is missing or empty. Returns null if
        /// neither exists, and only non-empty values go through placeholder replacement.
        /// </summary>
        protected string GetElementAttribute(string attribute, string attribute2 = null)
        {
            string retVal = _XMLElement.Attribute(attribute)?.Value;
            if (attribute2 != null && String.IsNullOrEmpty(retVal))
            {
                retVal = _XMLElement.Attribute(attribute2)?.Value;
            }
            if (!String.IsNullOrEmpty(retVal))
            {
                retVal = ReplaceHelper.ReplaceParameterPlatzhalter(retVal, _variables, _parameters);
            }
            return retVal;
        }
    }
}
