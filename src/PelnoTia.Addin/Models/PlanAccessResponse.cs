/*
 * Describes the JSON reply about a user's plan and access rights, using the DataMember names as
 * keys. Besides plan code, label and status, it carries separate boolean flags for founder, pro,
 * add-in and curadoria access. It keeps the period and cancellation timestamps as plain strings,
 * so parsing them is left to the code that reads them. Free builds a reply in code instead of
 * taking one from the server.
 */
using System.Runtime.Serialization;

namespace PelnoTia.Addin.Models
{
    [DataContract]
    public class PlanAccessResponse
    {
        [DataMember(Name = "success")]
        public bool success { get; set; }

        [DataMember(Name = "authenticated")]
        public bool authenticated { get; set; }

        [DataMember(Name = "user_id")]
        public string user_id { get; set; }

        [DataMember(Name = "user_email")]
        public string user_email { get; set; }

        [DataMember(Name = "access_id")]
        public string access_id { get; set; }

        [DataMember(Name = "plan_code")]
        public string plan_code { get; set; }

        [DataMember(Name = "plan_label")]
        public string plan_label { get; set; }

        [DataMember(Name = "status")]
        public string status { get; set; }

        [DataMember(Name = "source")]
        public string source { get; set; }

        /// <summary>
        /// is_active is a separate flag from the status string, and this class does not tie the two
        /// together; Free sets them to true and "active".
        /// </summary>
        [DataMember(Name = "is_active")]
        public bool is_active { get; set; }

        [DataMember(Name = "is_founder")]
        public bool is_founder { get; set; }

        [DataMember(Name = "has_pro_access")]
        public bool has_pro_access { get; set; }

        [DataMember(Name = "has_addin_access")]
        public bool has_addin_access { get; set; }

        [DataMember(Name = "has_curadoria_access")]
        public bool has_curadoria_access { get; set; }

        [DataMember(Name = "current_period_start")]
        public string current_period_start { get; set; }

        [DataMember(Name = "current_period_end")]
        public string current_period_end { get; set; }

        [DataMember(Name = "cancel_at_period_end")]
        public bool cancel_at_period_end { get; set; }

        [DataMember(Name = "canceled_at")]
        public string canceled_at { get; set; }

        [DataMember(Name = "ended_at")]
        public string ended_at { get; set; }

        [DataMember(Name = "error")]
        public string error { get; set; }

        /// <summary>
        /// Builds a local free-plan reply marked with source local_fallback. It reports success,
        /// authenticated and an active status, but sets every access flag and cancel_at_period_end
        /// to false. user_id, user_email, access_id, every timestamp and error are left null.
        /// </summary>
        public static PlanAccessResponse Free()
        {
            return new PlanAccessResponse
            {
                success = true,
                authenticated = true,
                plan_code = "free",
                plan_label = "Grátis",
                status = "active",
                source = "local_fallback",
                is_active = true,
                is_founder = false,
                has_pro_access = false,
                has_addin_access = false,
                has_curadoria_access = false,
                cancel_at_period_end = false
            };
        }
    }
}
