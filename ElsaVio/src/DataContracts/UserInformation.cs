/*
 * Holds a user's id, name and portrait, read by JSON key name through DataContractJsonSerializer.
 */
#region

using System.Runtime.Serialization;

#endregion

namespace ElsaVio.DataContracts
{
	[DataContract]
	public class UserInformation
	{
		#region Properties

		[DataMember(Name = "uid")]
		public long UserID { get; set; }

		[DataMember(Name = "uname")]
		public string UserName { get; set; }

		[DataMember(Name = "portrait")]
		public string Portrait { get; set; }

		#endregion
	}
}
