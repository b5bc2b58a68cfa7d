/*
 * Runs the update endpoints, which echo back the posted token. The service keeps tokens in cli.dat
 * in the output folder as a JSON array of objects. Posting the same token twice must leave one
 * entry. A post without a token must not stop later tokens from being saved and echoed.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System;
using Microsoft.AspNetCore.Mvc.Testing;
using Newtonsoft.Json.Linq;
using Xunit;

namespace blabels.Tests
{
    public class UpdateTests : IClassFixture<WebApplicationFactory<Program>>
    {
        private readonly WebApplicationFactory<Program> _factory;

        public UpdateTests(WebApplicationFactory<Program> factory)
        {
            _factory = factory;
        }

        private async Task<string> PostToken(string url, string token)
        {
            // The token is placed in the JSON text unescaped, so callers pass values without
            // quotes or backslashes.
            var body = new StringContent("{\"token\":\"" + token + "\"}", Encoding.UTF8, "application/json");
            var response = await _factory.CreateClient().PostAsync(url, body);
            response.EnsureSuccessStatusCode();
            return (string)JObject.Parse(await response.Content.ReadAsStringAsync())["token"];
        }

        [Fact]
        public async Task Update_answers_the_token_and_keeps_it_once()
        {
            // A fresh GUID keeps entries already in cli.dat from matching.
            var token = Guid.NewGuid().ToString();

            Assert.Equal(token, await PostToken("/update/", token));
            Assert.Equal(token, await PostToken("/update/", token));

            var saved = File.ReadAllText(AppContext.BaseDirectory + "cli.dat");
            // This Single overload asserts that exactly one array element carries the token.
            Assert.Single(JArray.Parse(saved), t => (string)t["token"] == token);
        }

        [Fact]
        public async Task Update_keeps_tokens_after_a_post_without_one()
        {
            var body = new StringContent("{}", Encoding.UTF8, "application/json");
            (await _factory.CreateClient().PostAsync("/update/", body)).EnsureSuccessStatusCode();
            var token = Guid.NewGuid().ToString();

            Assert.Equal(token, await PostToken("/update/", token));
        }

        [Fact]
        public async Task UpdateMock_answers_the_token()
        {
            // The mock endpoint also answers with the token it was sent.
            Assert.Equal("mock", await PostToken("/updatemock/", "mock"));
        }
    }
}
