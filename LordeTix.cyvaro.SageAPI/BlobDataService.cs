/*
 * Reads and writes files for clients as Base64 payloads, confined to one blob folder. GetItem
 * takes a key of file name, optional size limit in megabytes and optional thumbnail flag. It
 * either checks whether a name is free or returns the file's contents, replacing oversized files
 * with a bundled placeholder image. Create decodes a Base64 file name, checks it against the
 * folder and writes the decoded bytes, overwriting any existing file. Both paths clean the name
 * and pass it through BlobPath before touching the disk.
 */
using System;
using System.Data;
using System.IO;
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
	public class BlobDataService : DataServiceBase
	{

		private const string KeyField1 = "FileName";
		private const string IsTemporarySavedTag = "IsTemporarySaved";

		/// <summary>
		/// Files are read and written only inside the blob folder: the setting LORDETIX_BLOB_FOLDER, else the
		/// temp folder, where the plug-in's exports lie. A name without a folder lies in the blob folder itself.
		/// Gives the full path, or null for a path outside the folder.
		/// </summary>
		private static string BlobPath(string fileName)
		{
			// The trailing separator makes the prefix test work on a whole folder: with folder
			// C:\blob\, a resolved C:\blobX\a.txt does not match, whereas with C:\blob it would.
			string folder = Path.GetFullPath(Environment.GetEnvironmentVariable("LORDETIX_BLOB_FOLDER") ?? Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
			// GetFullPath resolves .. segments first, so a name like ..\x.txt ends outside the
			// folder and fails the test; a rooted name replaces the folder in Combine and is
			// caught the same way.
			string path = Path.GetFullPath(Path.Combine(folder, fileName));
			return path.StartsWith(folder, StringComparison.OrdinalIgnoreCase) ? path : null;
		}

		/// <summary>
		/// Makes FileName the primary key when the structure has that field.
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
				DataContainer dc = new BlobItem()
				{
					FileName = string.Empty,
					BlobData = string.Empty,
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
			try
			{
                // Used only to reach the bundled placeholder resource, and disposed when the
                // request ends.
                using (var context = new Context(this.Mandant, this.Context.ApplicationDate, this.Context.ApplicationYear))
                {
					// Key parts are the file name, then the maximum size in MB, then the compress
					// flag; a missing or zero size falls back to the configured maximum.
					var keys = DecodeKeys(request.Key);
					var strFileName = StaticConvert.AsString(keys[0]);
					var maxSize = MyConstants.File_Upload_Max_MB;
					var bCompress = false;

					if (keys.Length > 1)
					{
	    				maxSize = StaticConvert.AsInteger(keys[1]);
					}

					if (maxSize == 0)
					{
	    				maxSize = MyConstants.File_Upload_Max_MB;
					}

					if (keys.Length > 2)
					{
						bCompress = StaticConvert.AsBoolean(keys[2], false);
					}
					TraceLog.LogVerbose($"BlobDataService get FileName {strFileName} maxlength {maxSize} compress {bCompress}");

					// Load entity
					strFileName = StaticConvert.CleanPath(strFileName);
					// Unlike Create, this uses the name in the key as is and does not
					// Base64-decode it; a name resolving outside the folder is reported as not
					// found.
					var strPath = BlobPath(strFileName);
					if (strPath == null)
					{
						TraceLog.LogVerbose("File " + strFileName + " outside the blob folder");
						return DataActionResult.NotFound();
					}
					// A negative size asks only whether the name is free: no bytes are read and
					// the returned item has no data.
					if (maxSize < 0)
					{
						// check if file exist
						TraceLog.LogVerbose("BlobDataService check existing FileName " + strFileName);
						if (File.Exists(strPath))
						{
    						TraceLog.LogVerbose("File " + strFileName + " exists");
							// An existing file gets an underscore and a 14-digit local timestamp
							// before the extension, so report.pdf comes back as report_ plus those
							// digits plus .pdf, giving the caller a new name to write under.
							strFileName = StaticConvert.CleanPath(Path.Combine(Path.GetDirectoryName(strFileName), $"{Path.GetFileNameWithoutExtension(strFileName)}_{DateTime.Now:yyyyMMddHHmmss}{Path.GetExtension(strFileName)}"));
						}
						else
						{
    						TraceLog.LogVerbose("File " + strFileName + " not exists");
						}

						BlobItem dc = new BlobItem()
						{
						    FileName = strFileName,
						    BlobData = null,
						    KeyValue = strFileName,
						    State = DataContainerState.Unchanged,
						    VersionStamp = DateTime.Now.ToString(),
						};

						return DataActionResult.Succeeded(dc);
					}
					else
						{
    					TraceLog.LogVerbose("BlobDataService load FileName " + strFileName);
						if (!File.Exists(strPath))
						{
						    TraceLog.LogVerbose("File " + strFileName + " not found!");
						    return DataActionResult.NotFound();
						}
	
						var bytes = File.ReadAllBytes(strPath);
	
						// An empty file counts as not found, the same as a missing one.
						if (bytes != null && bytes.Length > 0)
						{
    						TraceLog.LogVerbose(string.Format("{0} Bytes aus File {1} gelesen", bytes?.Length, strFileName));
    
    						// The limit is in bytes: a size of 5 allows up to 5 × 1024 × 1024 =
    						// 5,242,880 bytes. Anything larger is swapped for the maxsize.jpg
    						// resource, and the returned name changes to match.
    						if (bytes.Length > maxSize * 1024 * 1024)
    						{
        						using (var rm = new ResourceManager(context))
        						{
            						bytes = rm.GetBinaryResource("maxsize.jpg");
            						strFileName = "maxsize.jpg";
        						}
    						}
    
    						// Runs after the placeholder swap, so an oversized file with
    						// compression requested yields a thumbnail of the placeholder.
    						if (bCompress)
    						{
        						bytes = ImageHelper.GetImageThumbNail(bytes, strFileName, MyConstants.Image_ThumbnailWidth, MyConstants.Image_ThumbnailHeight);
    						}
    
    						BlobItem dc = new BlobItem()
    						{
    						    FileName = strFileName,
    						    BlobData = Convert.ToBase64String(bytes),
    						    KeyValue = strFileName,
    						    State = DataContainerState.Unchanged,
    						    VersionStamp = DateTime.Now.ToString(),
    						};
						    
						    return DataActionResult.Succeeded(dc);
						}
						else
						{
    						TraceLog.LogVerbose("Lesen File " + strFileName + " nicht erfolgreich");
    						return DataActionResult.NotFound();
						}
					}
                }
			}
			catch (Exception ex)
			{
				return DataActionResult.ServerError(ex);
			}
		}

		public override DataActionResult<DataContainerSet> GetList(DataActionRequest request)
		{
			throw new NotImplementedException("GetList");
		}

		public override DataActionResult<DataContainer> Create(DataActionRequest<DataContainer> request)
		{
			try
			{
				var dc = new BlobItem(request.Data);
				dc.State = DataContainerState.New;
				dc.VersionStamp = DateTime.Now.ToString();

				// The client sends the file name Base64-encoded, and only the local copy is
				// decoded, so the returned item keeps the encoded name.
				var strFileName = dc.FileName.Base64Decode();
				TraceLog.LogVerbose("BlobDataService write FileName {0}", strFileName);
				strFileName = StaticConvert.CleanPath(strFileName);

				if (string.IsNullOrEmpty(strFileName))
				{
					TraceLog.LogVerbose("Kein FileName angegeben");
					return DataActionResult.ValidationFailed("Missing FileName", KeyField1, string.Empty);
				}
				var strPath = BlobPath(strFileName);
				if (strPath == null)
				{
					TraceLog.LogVerbose("FileName " + strFileName + " outside the blob folder");
					return DataActionResult.ValidationFailed("FileName outside the blob folder", KeyField1, strFileName);
				}
				// Checked after the name, so a bad name reports a validation failure before
				// missing data reports not found.
				if (string.IsNullOrEmpty(dc.BlobData))
				{
					TraceLog.LogVerbose("Keine Daten");
					return DataActionResult.NotFound();
				}

				var bytes = Convert.FromBase64String(dc.BlobData);
				TraceLog.LogVerbose("{0} Bytes", bytes.Length);
				// An existing file is only logged; WriteAllBytes then replaces its contents.
				if (File.Exists(strPath))
				{
					TraceLog.LogVerbose("File " + strFileName + " exists");
				}
				// Creates any subfolders named in the file name, and does nothing when they
				// already exist.
				Directory.CreateDirectory(Path.GetDirectoryName(strPath));
				File.WriteAllBytes(strPath, bytes);
				// clean binary data for confirm response
				dc.BlobData = string.Empty;
				TraceLog.LogVerbose("{0} Bytes written in File {1}", bytes.Length, strFileName);

				return DataActionResult.Succeeded(dc);
			}
			catch (Exception e)
			{
				TraceLog.LogException(e);
				return DataActionResult.ServerError(e);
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
