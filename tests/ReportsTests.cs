/*
 * Runs the reports endpoints: the list of definitions, the password hash, a report's children, and
 * running a child with a date range and a where filter. The filter tests check that a string
 * containing a quote still matches through LIKE. They also check that a non-numeric number filter
 * returns no rows.
 */
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace blabels.Tests
{
    public class ReportsTests : IClassFixture<WebApplicationFactory<Program>>
    {
        /// <summary>
        /// A fixed start and end date that the filter tests share; each test appends its own where
        /// value.
        /// </summary>
        private const string Dates = "?startDate=2026-01-01&endDate=2026-12-31";
        private readonly WebApplicationFactory<Program> _factory;

        public ReportsTests(WebApplicationFactory<Program> factory)
        {
            _factory = factory;
        }

        /// <summary>
        /// Returns the barcode of each row in the order the endpoint gives them.
        /// </summary>
        private async Task<string[]> Barcodes(string url)
        {
            var rows = await _factory.CreateClient().GetJson(url);
            return rows.Select(r => (string)r["barcode"]).ToArray();
        }

        [Fact]
        public async Task Reports_list_the_definitions()
        {
            var reports = await _factory.CreateClient().GetJson("/reports/");

            Assert.Equal("Sales", (string)reports.Single()["name"]);
            Assert.Equal(new[] { "ByName", "ByPrice" }, reports[0]["childs"].Select(c => (string)c["name"]));
        }

        [Fact]
        public async Task Report_password_is_its_upper_case_sha512()
        {
            var password = await _factory.CreateClient().GetJson("/reports/reportpassword/");

            // The expected value is an upper-case hexadecimal SHA-512 digest.
            Assert.Equal("4E67D7194CF6DE9F6202D68155164F7C424FAE559D46FC8180BC3388C2A151F8351183A44DCC99B9AF1608DCDD3213F2B5105BDAB3371082F6CB2E52BBDF4FB1",
                (string)password["reportpassword"]);
        }

        [Fact]
        public async Task Report_lists_its_childs()
        {
            var childs = await _factory.CreateClient().GetJson("/Reports/Sales");

            Assert.Equal("price", (string)childs.Single(c => (string)c["name"] == "ByPrice")["where"]);
        }

        [Fact]
        public async Task Report_child_runs_with_the_dates_and_filter()
        {
            // An empty where is accepted, and the narrower date range alone leaves one row.
            var rows = await _factory.CreateClient().GetJson("/Reports/Sales/ByName?startDate=2026-01-12&endDate=2026-01-31&where=");

            Assert.Equal("Baker's bread", (string)rows.Single()["description"]);
        }

        [Fact]
        public async Task String_filter_escapes_quotes_and_matches_with_like()
        {
            // The apostrophe must not break the query, and "ee" matches Cheese as a substring.
            Assert.Equal(new[] { "4600000000028" }, await Barcodes("/Reports/Sales/ByName" + Dates + "&where=Baker's"));
            Assert.Equal(new[] { "2100000000035" }, await Barcodes("/Reports/Sales/ByName" + Dates + "&where=ee"));
        }

        [Fact]
        public async Task Number_filter_turns_a_non_number_into_null()
        {
            Assert.Equal(new[] { "2100000000035" }, await Barcodes("/Reports/Sales/ByPrice" + Dates + "&where=12.40"));
            // "1 or 1=1" is not a number, so it becomes null and matches nothing instead of
            // widening the query.
            Assert.Empty(await Barcodes("/Reports/Sales/ByPrice" + Dates + "&where=1 or 1=1"));
        }
    }
}
