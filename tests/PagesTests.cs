/*
 * Runs the Settings and Logs pages on the in-process host. These tests change shared state, the
 * static Startup.token and the appsettings.json in the output folder. They restore both in finally
 * blocks so that later tests see the original values.
 */
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System;
using Microsoft.AspNetCore.Mvc.Testing;
using Newtonsoft.Json.Linq;
using Xunit;

namespace blabels.Tests
{
    public class PagesTests : IClassFixture<WebApplicationFactory<Program>>
    {
        /// <summary>
        /// The settings file that the test also reads and rewrites.
        /// </summary>
        private static readonly string SettingsFile = AppContext.BaseDirectory + "appsettings.json";
        private readonly WebApplicationFactory<Program> _factory;

        public PagesTests(WebApplicationFactory<Program> factory)
        {
            _factory = factory;
        }

        [Fact]
        public async Task Settings_page_shows_the_token_and_settings()
        {
            // A static field is visible to the host that the factory runs in the same process; it
            // is reset to null afterwards.
            Startup.token = "client-token";
            try
            {
                var html = await _factory.CreateClient().GetStringAsync("/Settings");

                Assert.Contains("<span id=\"token\">client-token</span>", html);
                // The page shows the settings file HTML-encoded, so the page is decoded before the
                // file text is searched for.
                Assert.Contains(File.ReadAllText(SettingsFile), WebUtility.HtmlDecode(html));
            }
            finally
            {
                Startup.token = null;
            }
        }

        [Fact]
        public async Task Saved_settings_are_read_without_a_restart()
        {
            var client = _factory.CreateClient();
            var original = File.ReadAllText(SettingsFile);
            var changed = JObject.Parse(original);
            // Only PPWeights changes, to the single value "250g".
            changed["PPWeights"] = new JArray("250g");
            try
            {
                var response = await client.PostAsync("/Settings", new StringContent(changed.ToString(), Encoding.UTF8, "application/json"));
                Assert.Equal("success", (string)JObject.Parse(await response.Content.ReadAsStringAsync())["result"]);

                var weights = new string[0];
                // Polls up to 50 times at 100 ms, about five seconds, because the configuration
                // reloads asynchronously after the file changes.
                for (var i = 0; i < 50 && !weights.SequenceEqual(new[] { "250g" }); i++)
                {
                    await Task.Delay(100);
                    weights = (await client.GetJson("/labels/ppweights/")).Values<string>().ToArray();
                }
                Assert.Equal(new[] { "250g" }, weights);
            }
            finally
            {
                // The original file is written back before the empty post, so the rest of the test
                // uses the original settings.
                File.WriteAllText(SettingsFile, original);
            }

            // An empty body is answered with 404 and a result of "error".
            var empty = await client.PostAsync("/Settings", new StringContent("", Encoding.UTF8, "application/json"));
            Assert.Equal(HttpStatusCode.NotFound, empty.StatusCode);
            Assert.Equal("error", (string)JObject.Parse(await empty.Content.ReadAsStringAsync())["result"]);
        }

        [Fact]
        public async Task Logs_page_opens()
        {
            var html = await _factory.CreateClient().GetStringAsync("/Logs");

            Assert.Contains("<title>Logs</title>", html);
        }
    }
}
