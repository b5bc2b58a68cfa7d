/*
 * Runs the labels endpoints on an in-process host from WebApplicationFactory and checks them
 * against fixture data of three label rows, the templates and the settings lists. Each test makes
 * its own client. One test uses WithWebHostBuilder, which builds a separate host with extra
 * configuration and leaves the shared factory unchanged. The SQLite tests write the downloaded
 * file to a temporary path and read it back over a plain SQLite connection.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json.Linq;
using Xunit;

namespace blabels.Tests
{
    /// <summary>
    /// IClassFixture makes xUnit build one factory, and so one host, for all tests in this class.
    /// </summary>
    public class LabelsTests : IClassFixture<WebApplicationFactory<Program>>
    {
        private readonly WebApplicationFactory<Program> _factory;

        public LabelsTests(WebApplicationFactory<Program> factory)
        {
            _factory = factory;
        }

        [Fact]
        public async Task Labels_are_the_query_rows_keyed_by_column()
        {
            var rows = await _factory.CreateClient().GetJson("/labels/");

            // The order follows the rows as the query returns them, and the apostrophe in the
            // third description comes back unchanged.
            Assert.Equal(new[] { "Cheese", "Milk", "Baker's bread" }, rows.Select(r => (string)r["description"]));
            // Without conversion, a database null stays a JSON null.
            Assert.Equal(JTokenType.Null, rows[1]["weight"].Type);
            // Without conversion, price arrives as a JSON number, so the cast yields 12.40.
            Assert.Equal(12.40m, (decimal)rows[0]["price"]);
        }

        [Fact]
        public async Task ConvertAllFieldsToString_gives_strings_and_null_as_empty()
        {
            // The in-memory source is added after the file sources, so its value wins for this
            // host only.
            var client = _factory.WithWebHostBuilder(builder => builder.ConfigureAppConfiguration(config =>
                config.AddInMemoryCollection(new Dictionary<string, string> { ["ConvertAllFieldsToString"] = "true" })))
                .CreateClient();

            var rows = await client.GetJson("/labels/");

            // With conversion on, the same price becomes the string "12.40", and the null weight
            // becomes "".
            Assert.Equal(JTokenType.String, rows[0]["price"].Type);
            Assert.Equal("12.40", (string)rows[0]["price"]);
            Assert.Equal("", (string)rows[1]["weight"]);
        }

        [Fact]
        public async Task Count_runs_the_test_query()
        {
            // The answer is an object whose count field matches the three fixture rows.
            var count = await _factory.CreateClient().GetJson("/labels/count/");

            Assert.Equal(3, (int)count["count"]);
        }

        [Fact]
        public async Task Sqlite_download_holds_the_rows_numbered_from_one()
        {
            var response = await _factory.CreateClient().GetAsync("/labels/sqlite/");

            // The download is served as an attachment named labels.db.
            Assert.Equal("labels.db", response.Content.Headers.ContentDisposition.FileName);
            // The ids restart from 1 in each file. The expected text reads Milk's missing weight
            // as an empty string and keeps the other weights as three-decimal text.
            Assert.Equal(new[] { "1 Cheese 0.250", "2 Milk ", "3 Baker's bread 0.500" }, await DownloadedRows(response));
        }

        [Fact]
        public async Task Concurrent_sqlite_downloads_each_hold_all_rows()
        {
            var client = _factory.CreateClient();
            // Ten simultaneous downloads on one client; every file must still hold all three rows,
            // so the per-request files must not mix.
            var responses = await Task.WhenAll(Enumerable.Range(0, 10).Select(_ => client.GetAsync("/labels/sqlite/")));

            foreach (var response in responses)
                Assert.Equal(3, (await DownloadedRows(response)).Count);
        }

        private static async Task<List<string>> DownloadedRows(HttpResponseMessage response)
        {
            response.EnsureSuccessStatusCode();
            // GetTempFileName creates an empty file, which the downloaded bytes then overwrite.
            var path = Path.GetTempFileName();
            File.WriteAllBytes(path, await response.Content.ReadAsByteArrayAsync());

            var rows = new List<string>();
            // Pooling=False lets the connection really close on dispose, so File.Delete below can
            // remove the file.
            using (var connection = new SqliteConnection("Data Source=" + path + ";Pooling=False"))
            {
                connection.Open();
                var command = connection.CreateCommand();
                // Ordering by id keeps the comparison with the expected list stable.
                command.CommandText = "SELECT id, description, weight FROM Labels ORDER BY id";
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                        rows.Add(reader.GetInt32(0) + " " + reader.GetString(1) + " " + reader.GetString(2));
            }
            File.Delete(path);
            return rows;
        }

        [Fact]
        public async Task Xml_templates_list_size_and_fields()
        {
            var templates = await _factory.CreateClient().GetJson("/labels/templates/xml");

            // Single fails the test if price.xml is missing or listed twice.
            var template = templates.Single(t => (string)t["name"] == "price.xml");
            Assert.Equal("240", (string)template["width"]);
            Assert.Equal("160", (string)template["height"]);
            var price = template["fields"].Single(f => (string)f["name"] == "price")["design"];
            // Design values compare as strings, in the order left, top, fontsize, fontstyle.
            Assert.Equal(new[] { "10", "60", "24", "0" },
                new[] { "left", "top", "fontsize", "fontstyle" }.Select(key => (string)price[key]));
        }

        [Fact]
        public async Task Prn_templates_list_names()
        {
            var templates = await _factory.CreateClient().GetJson("/labels/templates/prn");

            // Exactly one prn template is expected.
            Assert.Equal(new[] { "price.prn" }, templates.Select(t => (string)t["name"]));
        }

        [Fact]
        public async Task PPWeights_come_from_the_settings()
        {
            var list = await _factory.CreateClient().GetJson("/labels/ppweights/");

            // Values keep the order of the PPWeights array in the settings.
            Assert.Equal(new[] { "100g", "1kg" }, list.Values<string>());
        }

        [Fact]
        public async Task WeightTypes_come_from_the_settings()
        {
            var list = await _factory.CreateClient().GetJson("/labels/weighttypes/");

            Assert.Equal(new[] { "pcs", "kg" }, list.Values<string>());
        }
    }
}
