/*
 * Holds one name/value pair with the value stored as a string. ServerPluginItem reads most values
 * as JSON, but reads user parameters, system parameters and the AuthToken as plain text.
 */
using Sagede.Core.Data;

namespace LordeTix.cyvaro.SageAPI
{
	public class VariablenItem : DataContainer
	{
		public VariablenItem() {}
		public VariablenItem(IDataContainerElement dc) : base(dc) {}
		public string Name
		{
			get { return GetValue<string>("Name"); }
			set { this["Name"] = value; }
		}

		public string Value
		{
			get { return GetValue<string>("Value"); }
			set { this["Value"] = value; }
		}
	}
}
