/*
 * Exposes a data service whose Create call hands a batch request to BatchpadFunctionManager for
 * the current Mandant and reports back on the item itself. The manager reports whether any service
 * handled the request and, through an out flag, whether that run succeeded; both results are
 * stored on the item as Executed and Success. An unhandled request still returns success with both
 * flags false. A request that was handled but failed becomes a server error carrying the message.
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
	public class BatchpadDataService : DataServiceBase
	{

		private const string KeyField1 = "Service";
		private const string IsTemporarySavedTag = "IsTemporarySaved";

		/// <summary>
		/// Makes Service the primary key only when the structure has such a field.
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
				DataContainer dc = new BatchpadPluginItem()
				{
					Service = string.Empty,
					Mode = string.Empty,
					Config = string.Empty,
					Args = string.Empty,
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
			bool bResult = false;
			bool bExecuted = false;
			// Declared before the try so the finally block can log it alongside both flags.
			var msg = string.Empty;
			try
			{
				var pluginItem = new BatchpadPluginItem(request.Data);

				// Set as new item
				pluginItem.State = DataContainerState.New;
				pluginItem.VersionStamp = DateTime.Now.ToString();

				// Execute
				TraceLog.LogVerbose("LordeTixServerPluginService Batchpad Execute Service {0} Mode {1} Config {2} Args {3} Data {4} Variables {5}", pluginItem.Service, pluginItem.Mode, pluginItem.Config, pluginItem.Args, pluginItem.Data?.Count, pluginItem.Variables?.Count);

				var functionManager = new BatchpadFunctionManager(new Context(ServiceContext.Current.Mandant));
				// A true return means some service took the request, and bResult then holds that
				// service's own outcome.
				if (functionManager.Execute(pluginItem, out bResult, ref msg))
				{
					bExecuted = true;

					// Set execution result
					pluginItem.Executed = true;
					pluginItem.Success = bResult;
				}
				else
				{
					// bResult is forced to true so an unhandled request is not reported as an
					// error; the client tells this case apart by Executed being false.
					bResult = true;
					bExecuted = false;

					// Set execution result
					pluginItem.Executed = false;
					pluginItem.Success = false;

					TraceLog.LogVerbose("Keine Service verarbeitet");

				}


				// Return validation result
				if (bResult)
				{
					// Keeps any message the client sent and adds the new one after a newline.
					if (String.IsNullOrEmpty(pluginItem.Message))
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
					// Reached only when a service ran and reported failure; the caller gets msg
					// but not the item with its flags.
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
				TraceLog.LogVerbose("BatchpadService API Execute {0} successfull {1} {2}", bExecuted, bResult, msg);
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
