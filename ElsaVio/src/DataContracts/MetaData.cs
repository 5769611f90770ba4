/*
 * Contracts for file and folder entries. MetaData describes one item, and MetaDataList wraps the
 * "list" array read by Item.GetMetaData and Folder.List.
 */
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
		/// ctime and mtime are read as unsigned 32-bit numbers, so the JSON must hold whole
		/// non-negative values that fit.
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
		/// True for an entry of a change list that tells of a deletion.
		/// </summary>
		[DataMember(Name = "isdelete")]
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
