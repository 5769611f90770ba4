/*
 * Holds the md5 value from an upload reply, read from its "md5" key.
 */
#region

using System.Runtime.Serialization;

#endregion

namespace ElsaVio.DataContracts
{
    [DataContract]
    public class UploadInformation
    {
        #region Properties

        [DataMember(Name = "md5")]
        public string Md5Signature { get; set; }

        #endregion
    }
}
