using System.Runtime.Serialization;

namespace PelnoTia.Addin.Models
{
    /// <summary>
    /// Only the DataMember properties are read or written, under user_id and name.
    /// </summary>
    [DataContract]
    public class UserLibraryCategory
    {
        [DataMember(Name = "user_id")]
        public string UserId { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }
    }
}
