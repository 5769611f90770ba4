/*
 * Holds the quota reply: total space and space used, both read as unsigned 64-bit numbers.
 */
#region

using System.Runtime.Serialization;

#endregion

namespace ElsaVio.DataContracts
{
    [DataContract]
    public class QuotaInformation
    {
        #region Properties

        [DataMember(Name = "quota")]
        public ulong Quota { get; set; }

        [DataMember(Name = "used")]
        public ulong Used { get; set; }

        #endregion
    }
}
