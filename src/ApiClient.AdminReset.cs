using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace QuaroNia
{
    public partial class ApiClient
    {
        /// <summary>
        /// Administrator: gives the account (by e-mail or by account id) a new temporary password,
        /// ending its sessions. The answer carries the temporary password to pass on.
        /// </summary>
        public Task<AdminPasswordResetDto> AdminResetPasswordAsync(string email, string accountId)
        {
            var payload = new Dictionary<string, object>();
            payload["email"] = email;
            if (accountId != null) payload["account_id"] = accountId;
            return SendJsonAsync<AdminPasswordResetDto>(HttpMethod.Post, "/v1/admin/reset-password", payload);
        }
    }

    /// <summary>The answer to an administrator's password reset.</summary>
    public class AdminPasswordResetDto
    {
        public string temporary_password { get; set; }
    }
}
