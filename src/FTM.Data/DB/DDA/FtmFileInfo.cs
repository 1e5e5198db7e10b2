namespace FTM.Data.DB.DDA
{
	/// <summary>
	/// The summary of a family file that the /fi query writes for the calling application.
	/// </summary>
	public class FtmFileInfo
	{
		public int Version { get; set; }
		public int Revision { get; set; }
		public int PeopleCount { get; set; }
		public int MediaCount { get; set; }
		public string HomePersonName { get; set; }
	}
}
