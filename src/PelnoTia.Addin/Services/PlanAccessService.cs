/*
 * Checks the user's plan by posting the access token through ModernPlanAccessService and parsing
 * the reply body into PlanAccessResponse. Any status other than 200 throws, with the numeric code
 * and raw body in the message.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;

using PelnoTia.Addin.Models;
using PelnoTia.Addin.Modern.Services;

namespace PelnoTia.Addin.Services
{
    public class PlanAccessService
    {
        public async Task<PlanAccessResponse> CheckPlanAccessAsync(string accessToken)
        {
            var (status, raw) = await ModernPlanAccessService.PostPlanAccessAsync(accessToken);

            if (status != HttpStatusCode.OK)
                throw new Exception("Erro ao verificar plano (" + (int)status + ").\n\n" + raw);

            // The raw text is turned back into UTF-8 bytes because DataContractJsonSerializer
            // reads from a stream.
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(raw)))
                return (PlanAccessResponse)new DataContractJsonSerializer(typeof(PlanAccessResponse)).ReadObject(stream);
        }
    }
}
