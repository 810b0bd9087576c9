/*
 * Data contracts for JSON rows that describe a user profile and a pro-access record. Each
 * DataMember Name fixes the JSON key, so a property can be renamed without changing the wire
 * format, but changing a Name does change it.
 */
using System.Runtime.Serialization;

namespace PelnoTia.Addin.Models
{
    [DataContract]
    public class AppUserProfile
    {
        [DataMember(Name = "id")]
        public string id { get; set; }

        [DataMember(Name = "email")]
        public string email { get; set; }

        [DataMember(Name = "full_name")]
        public string full_name { get; set; }

        [DataMember(Name = "subscription_status")]
        public string subscription_status { get; set; }
    }
    [DataContract]
    public class ProAccessItem
    {
        [DataMember(Name = "id")]
        public string id { get; set; }

        [DataMember(Name = "user_id")]
        public string user_id { get; set; }

        [DataMember(Name = "reference_id")]
        public string reference_id { get; set; }
    }
}
