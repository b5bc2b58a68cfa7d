using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

// The tests share the service's files (appsettings.json, cli.dat, labels.db), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace blabels.Tests
{
    public static class HttpClientJson
    {
        public static async Task<JToken> GetJson(this HttpClient client, string url)
        {
            var response = await client.GetAsync(url);
            response.EnsureSuccessStatusCode();
            return JToken.Parse(await response.Content.ReadAsStringAsync());
        }
    }
}
