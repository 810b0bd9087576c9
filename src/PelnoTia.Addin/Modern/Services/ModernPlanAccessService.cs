using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using PelnoTia.Addin.Modern.Models;

namespace PelnoTia.Addin.Modern.Services
{
    /// <summary>The user's plan from the revitblocks-plan-access function. A failed check is an unsuccessful result, never an exception.</summary>
    public class ModernPlanAccessService
    {
        /// <summary>
        /// One client is shared across all calls.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient();

        /// <summary>
        /// Only 200 counts as success; any other status, including other 2xx, becomes
        /// Success=false. Status holds the enum name (e.g. "Forbidden") and Error holds "403 " plus
        /// the body. Network, timeout and parse failures are caught and returned as Error=message.
        /// </summary>
        public async Task<ModernPlanAccess> CheckPlanAccessAsync(string accessToken)
        {
            try
            {
                var (status, raw) = await PostPlanAccessAsync(accessToken);
                return status == HttpStatusCode.OK
                    ? JsonSerializer.Deserialize<ModernPlanAccess>(raw)
                    : new ModernPlanAccess { Success = false, Status = status.ToString(), Error = (int)status + " " + raw };
            }
            catch (Exception ex)
            {
                return new ModernPlanAccess { Success = false, Error = ex.Message };
            }
        }

        /// <summary>The one backend call behind both plan services (this one and PlanAccessService).</summary>
        internal static async Task<(HttpStatusCode Status, string Raw)> PostPlanAccessAsync(string accessToken)
        {
            // Throws on network failure; callers must catch. The body is an empty JSON object, so
            // the bearer token is the only input.
            using (var request = new HttpRequestMessage(HttpMethod.Post, ModernProLibraryService.SupabaseUrl + "/functions/v1/revitblocks-plan-access"))
            {
                request.Headers.Add("apikey", ModernProLibraryService.SupabaseAnonKey);
                request.Headers.Add("Authorization", "Bearer " + accessToken);
                request.Content = new StringContent("{}", Encoding.UTF8, "application/json");
                using (var response = await Client.SendAsync(request))
                    return (response.StatusCode, await response.Content.ReadAsStringAsync());
            }
        }
    }
}
