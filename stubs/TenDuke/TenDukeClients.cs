// Stand-in for the licence and sign-in service's clients (LanviTia.TenDukeClients). The service
// is a server that cannot be had here, so the stand-in never signs anyone in and never grants a
// licence: every check answers no.
using System.Net.Http;
using System.Threading.Tasks;

namespace LanviTia.TenDukeClients.Services.Clients
{
    public class TenDukeAuthClient
    {
        public TenDukeAuthClient(HttpClient? httpClient, string baseUri, string clientId, string storageKey, string redirectUri, string? scope, bool useSystemBrowser)
        {
        }
    }

    public class TenDukeApiClient
    {
        public TenDukeApiClient(string baseUri, TenDukeAuthClient authClient)
        {
        }

        /// <summary>
        /// Whether this user holds a MelteNix licence: always false here.
        /// </summary>
        public Task<bool> CheckLicenseAsync() => Task.FromResult(false);
    }
}
