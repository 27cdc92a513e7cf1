/*
 * Exposes a data service whose Create call runs a named plug-in function for the current Mandant
 * and returns the item with its result. FunctionManager gets the request first. If it declines and
 * a PlugInName is given, PluginDomain runs the plug-in with the item's variables, and those
 * variables are written back on success. The value and message from either path go onto the
 * returned item, while a failure turns the message into a server error.
 */
using System;
using System.Data;
using System.Linq;
using Sagede.ApplicationServer.OfficeLine;
using Sagede.ApplicationServer90.OfficeLine.Driver;
using Sagede.Core.Data;
using Sagede.OfficeLine.Shared.RealTimeData;
using Sagede.Shared.RealTimeData.Common;
using DataTable = System.Data.DataTable;
using DataColumn = System.Data.DataColumn;
using Sagede.OfficeLine.Data.Entities.Main;

namespace LordeTix.cyvaro.SageAPI
{
	public class APIDataService : DataServiceBase
	{

		private const string KeyField1 = "Service";
		private const string IsTemporarySavedTag = "IsTemporarySaved";

		/// <summary>
		/// Makes Service the primary key only when the structure actually has that field; the
		/// constant is non-empty, so only the field lookup decides.
		/// </summary>
		public override void PrepareMetadata(DataObjectBase rawMetadata)
		{
			var ds = rawMetadata as DataStructure;
			if (ds != null)
			{
				// Use KeyField as primary key as long as it is set and the field is available
				if (!String.IsNullOrEmpty(KeyField1))
				{
					if (ds.Fields.TryGetItem(KeyField1) != null)
						ds.PrimaryKeyField1 = KeyField1;
				}
			}
		}

		public override DataActionResult<DataContainer> GetTemplate(DataActionRequest request)
		{
			try
			{
				// Create blank entity
				DataContainer dc = new ServerPluginItem()
				{
					PlugInName = string.Empty,
					FunctionName = string.Empty,
					Parameter = string.Empty,
					VersionStamp = String.Empty,
					KeyValue = String.Empty
				};

				return DataActionResult.Succeeded(dc);
			}
			catch (Exception ex)
			{
				return DataActionResult.ServerError(ex);
			}
		}

		public override DataActionResult<DataContainer> GetItem(DataActionRequest request)
		{
			throw new NotImplementedException("GetItem");
		}

		public override DataActionResult<DataContainerSet> GetList(DataActionRequest request)
		{
			throw new NotImplementedException("GetList");
		}

		public override DataActionResult<DataContainer> Create(DataActionRequest<DataContainer> request)
		{
			// Declared outside the try so the finally block can log the outcome; it stays false if
			// an exception comes before any path sets it.
			bool bResult = false;
			try
			{

				// Create a new instance
				var pluginItem = new ServerPluginItem(request.Data);

				// Set as new item
				pluginItem.State = DataContainerState.New;
				pluginItem.VersionStamp = DateTime.Now.ToString();

				// Execute
				TraceLog.LogVerbose("LordeTixServerPluginService API Execute PlugInName {0} FunctionName {1} Parameter {2} Variablen {3}", pluginItem.PlugInName, pluginItem.FunctionName, pluginItem.Parameter, pluginItem.Variablen?.Count);

				string value = null;
				var msg = string.Empty;

				var functionManager = new FunctionManager(new Context(ServiceContext.Current.Mandant));
				// FunctionManager gets the first chance; when it returns true, value and msg hold
				// its result and PluginDomain is not called.
				if (functionManager.Execute(pluginItem, ref value, ref msg))
				{
					bResult = true;
				}
				else if (String.IsNullOrEmpty(pluginItem.PlugInName))
				{
					// With nothing handled by FunctionManager and no plug-in named, the call still
					// counts as success, with a null value and whatever message FunctionManager
					// left in msg.
					bResult = true;
					TraceLog.LogVerbose("Kein PlugInName angegeben");
				}
				else
				{
					// The plug-in receives the variables as a dictionary it may change; only when
					// it reports success are those changes copied back onto the item through
					// SetVariablen.
					var variablen = pluginItem.GetVariablen();
					bResult = PluginDomain.Instance.ExecutePlugin(ServiceContext.Current.Mandant, pluginItem.PlugInName, pluginItem.FunctionName, pluginItem.Parameter, variablen, ref value, ref msg);

					if (bResult)
					{
						// Variablen
						pluginItem.SetVariablen(variablen);
					}
				}


				// Return validation result
				if (bResult)
				{
					pluginItem.APIResult = value;
					// A message already on the incoming item is kept, and the new one is added
					// after it with a newline separator.
					if (string.IsNullOrEmpty(pluginItem.Message))
					{
						pluginItem.Message = msg;
					}
					else
					{
						pluginItem.Message = pluginItem.Message.Append(msg, Environment.NewLine);
					}

					return DataActionResult.Succeeded(pluginItem);
				}
				else
				{
					// On failure the caller gets only msg; the item and any changed variables are
					// not returned.
					return DataActionResult.ServerError(msg);
				}

			}
			catch (Exception ex)
			{
				TraceLog.LogException(ex);
				return DataActionResult.ServerError(ex);
			}
			finally
			{
				TraceLog.LogVerbose("APIDataService API Execute successfull {0}", bResult);
			}
		}

		public override DataActionResult<DataContainer> Update(DataActionRequest<DataContainer> request)
		{
			throw new NotImplementedException("Update");
		}

		public override DataActionResult Delete(DataActionRequest request)
		{
			throw new NotImplementedException("Delete");
		}

		public override DataServiceExecuteResponse Execute(DataServiceExecuteRequest request)
		{
			throw new NotImplementedException("Execute");
		}
	}


}
