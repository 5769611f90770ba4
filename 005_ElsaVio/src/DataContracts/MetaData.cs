#region

using System.Runtime.Serialization;

#endregion

namespace ElsaVio.DataContracts
{
	[DataContract]
	public class MetaData
	{
		#region Properties

		[DataMember(Name = "path")]
		public string Path { get; set; }

		/// <summary>
		/// Times are unsigned whole numbers exactly as the service sends them.
		/// </summary>
		[DataMember(Name = "ctime")]
		public uint CreationTime { get; set; }

		[DataMember(Name = "mtime")]
		public uint ModifiedTime { get; set; }

		[DataMember(Name = "size")]
		public ulong Size { get; set; }

		[DataMember(Name = "isdir")]
		public bool IsDirectory { get; set; }

		/// <summary>
		/// Has no DataMember, so it is never filled from JSON and stays false unless set in code.
		/// </summary>
		public bool IsDeleted { get; set; }

		#endregion
	}

	[DataContract]
	public class MetaDataList
	{
		#region Properties

		[DataMember(Name = "list")]
		public MetaData[] List { get; set; }

		#endregion
	}
}
