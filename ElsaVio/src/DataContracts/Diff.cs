/*
 * Contracts for a change-list reply: DiffInformation carries the changed entries, a has_more flag,
 * a reset flag and a cursor. Its entries are read as MetaData directly, not as DiffEntry.
 */
#region

using System.Collections.Generic;
using System.Runtime.Serialization;

#endregion

namespace ElsaVio.DataContracts
{
    [DataContract]
    public class DiffEntry
    {
        /// <summary>
        /// Because no Name is given, the JSON keys are the property names Path and MetaData
        /// themselves.
        /// </summary>
        [DataMember]
        public string Path { get; set; }

        [DataMember]
        public MetaData MetaData { get; set; }
    }

    [DataContract]
    public class DiffInformation
    {
        [DataMember(Name = "entries")]
        public List<MetaData> Entries { get; set; }

        [DataMember(Name = "has_more")]
        public bool HasMore { get; set; }

        [DataMember(Name = "reset")]
        public bool Reset { get; set; }

        [DataMember(Name = "cursor")]
        public string Cursor { get; set; }
    }
}
