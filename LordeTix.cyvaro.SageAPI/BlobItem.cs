/*
 * Carries one file between client and blob service: its name and its contents as Base64 text.
 */
using Sagede.Core.Data;

namespace LordeTix.cyvaro.SageAPI
{
	public class BlobItem : DataContainer
	{


		public BlobItem() { }

		public BlobItem(IDataContainerElement dc)
			: base(dc)
		{

		}

		public string FileName
		{
			get { return GetValue<string>("FileName"); }
			set { this["FileName"] = value; }
		}

		public string BlobData
		{
			get { return GetValue<string>("BlobData"); }
			set { this["BlobData"] = value; }
		}



    }




}
