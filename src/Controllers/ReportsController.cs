/*
 * Lists report definitions from the "ReportSettings" configuration section and runs a chosen
 * report's SQL, returning its rows as JSON objects. Each action rereads configuration, so calls
 * share no state beyond the injected logger and configuration. The detail action fills
 * placeholders in the configured SQL text from query values and picks an ADO.NET provider from
 * "ReportDatabaseType". DB_TO_JSON then reads every row into a column-name-to-value dictionary and
 * disposes the connection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using blabels.Model;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace blabels.Controllers
{
    /// <summary>
    /// Actions with routes starting with "/" ignore this prefix; the routes "{report}" and
    /// "{report}/{child}" are appended to it.
    /// </summary>
    [Route("[controller]")]
    [ApiController]
    public class ReportsController : ControllerBase
    {
        IConfiguration _configuration;
        private readonly ILogger<ReportsController> _logger;
        public ReportsController(ILogger<ReportsController> logger, IConfiguration Configuration)
        {
            _logger = logger;
            _configuration = Configuration;
        }
        [
          Produces("application/json"),
          HttpGet("/reports/", Name = "reports"),
        ]
        public List<Report> Get()
        {
            _logger.LogInformation("Reports");
            List<Report> reports = _configuration.GetSection("ReportSettings").GetSection("Reports")
    .Get<List<Report>>();
            return reports;
        }
        [
          Produces("application/json"),
          HttpGet("/reports/reportpassword/", Name = "reportpassword"),
        ]
        public Dictionary<string, object> GetReportPassword()
        {
            _logger.LogInformation("ReportPassword");
            string ReportPassword = _configuration.GetSection("ReportSettings").GetSection("ReportPassword")
   .Get<string>();
            Dictionary<string, object> dict = new Dictionary<string, object>();
            // A missing "ReportPassword" setting gives null here, and Encoding.GetBytes throws
            // ArgumentNullException on null.
            Byte[] inputBytes = Encoding.UTF8.GetBytes(ReportPassword);
            String hashText = "";
            using (var sha = new SHA512Managed())
            {
                Byte[] hash = sha.ComputeHash(inputBytes);
                // BitConverter gives uppercase pairs joined by dashes ("AB-CD-..."); dropping the
                // dashes leaves 128 hex characters for the 64-byte SHA-512 digest.
                hashText = BitConverter.ToString(hash).Replace("-", String.Empty);
            }
            dict.Add("reportpassword", hashText);
            return dict;
        }
        [
          Produces("application/json"),
          HttpGet("{report}"),
        ]
        public ActionResult<List<ReportChild>> Get(string report)
        {
            _logger.LogInformation("Report");
            List<Report> reports = _configuration.GetSection("ReportSettings").GetSection("Reports")
   .Get<List<Report>>();
            // The name match is exact and case-sensitive, and the first of any duplicate names
            // wins.
            Report rep = reports.FirstOrDefault(m => m.name == report);
            if (rep == null) {
                return NotFound();
            }
            return rep.childs;
        }
        [
          Produces("application/json"),
          HttpGet("{report}/{child}"),
        ]
        public ActionResult<IEnumerable<Dictionary<string, object>>> Get(string report, string child,string startDate,string endDate,string where)
        {
            _logger.LogInformation("ReportDetail");
            List<Report> reports = _configuration.GetSection("ReportSettings").GetSection("Reports")
   .Get<List<Report>>();
            String connectionString = _configuration["ConnectionStrings:ReportConnection"];   
            Report rep = reports.FirstOrDefault(m => m.name == report);
            // The null-conditional chain turns a missing report, a missing childs list or a
            // missing child into the same 404.
            ReportChild rc = rep?.childs?.FirstOrDefault(m => m.name == child);
            if (rc == null) {
                return NotFound();
            }
            String sql = rc.sql;
            // Every occurrence of each placeholder is replaced. A missing startDate or endDate
            // throws, because ToString is called on the null value.
            sql=sql.Replace("*startdate*",escapevalue(startDate.ToString())).Replace("*enddate*",escapevalue(endDate.ToString()));
            // A connection string set on the child replaces the global ReportConnection.
            if (rc.connection != null) { 
                connectionString = rc.connection;
            }
            if (rc.where != null) { 
                // String-typed values are quote-escaped; any other type must parse as a number or
                // becomes the literal NULL.
                String wherevalue = checktype(rc.where_type) == "'" ? escapevalue(where) : checknumber(where);
                // Example: where "name", operator "like", type "string" and value "ab" yield "name
                // like '%ab%'". Where "qty", operator "=", type "number" and value "5" yield "qty
                // = 5", and value "x" yields "qty = NULL".
                sql = sql.Replace("*where*", rc.where + " " + rc.where_operator + " " + checktype(rc.where_type) + checkoperator(rc.where_operator) + wherevalue + checkoperator(rc.where_operator) + checktype(rc.where_type));
            }
            // A missing or unrecognised database type falls through to the SQL Server default.
            switch (_configuration["ReportDatabaseType"])
            {
                case "mssql":
                    System.Data.SqlClient.SqlConnection sqlConnection = new System.Data.SqlClient.SqlConnection(connectionString);
                    sqlConnection.Open();
                    System.Data.SqlClient.SqlCommand sqlCommand = new System.Data.SqlClient.SqlCommand(sql, sqlConnection);
                    // The reader starts as null; DB_TO_JSON assigns it from ExecuteReader.
                    System.Data.SqlClient.SqlDataReader sqlDataReader = null;
                    return DB_TO_JSON(sqlConnection, sqlCommand, sqlDataReader);
                case "access_odbc":
                    System.Data.Odbc.OdbcConnection odbcConnection = new System.Data.Odbc.OdbcConnection(connectionString);
                    odbcConnection.Open();
                    System.Data.Odbc.OdbcCommand odbcCommand = new System.Data.Odbc.OdbcCommand(sql, odbcConnection);
                    System.Data.Odbc.OdbcDataReader odbcDataReader = null;
                    return DB_TO_JSON(odbcConnection, odbcCommand, odbcDataReader);
                case "access_oledb":
                    System.Data.OleDb.OleDbConnection oleDbConnection = new System.Data.OleDb.OleDbConnection(connectionString);
                    oleDbConnection.Open();
                    System.Data.OleDb.OleDbCommand oleDbCommand = new System.Data.OleDb.OleDbCommand(sql, oleDbConnection);
                    System.Data.OleDb.OleDbDataReader oleDbDataReader = null;
                    return DB_TO_JSON(oleDbConnection, oleDbCommand, oleDbDataReader);
                case "mysql":
                    MySql.Data.MySqlClient.MySqlConnection mysqlConnection = new MySql.Data.MySqlClient.MySqlConnection(connectionString);
                    mysqlConnection.Open();
                    MySql.Data.MySqlClient.MySqlCommand mysqlCommand = new MySql.Data.MySqlClient.MySqlCommand(sql, mysqlConnection);
                    MySql.Data.MySqlClient.MySqlDataReader mysqlDataReader = null;
                    return DB_TO_JSON(mysqlConnection, mysqlCommand, mysqlDataReader);
                case "firebird":
                    FirebirdSql.Data.FirebirdClient.FbConnection fbConnection = new FirebirdSql.Data.FirebirdClient.FbConnection(connectionString);
                    fbConnection.Open();
                    FirebirdSql.Data.FirebirdClient.FbCommand fbCommand = new FirebirdSql.Data.FirebirdClient.FbCommand(sql, fbConnection);
                    FirebirdSql.Data.FirebirdClient.FbDataReader fbDataReader = null;
                    return DB_TO_JSON(fbConnection, fbCommand, fbDataReader);
                default:
                    System.Data.SqlClient.SqlConnection defaultSQLconnection = new System.Data.SqlClient.SqlConnection(connectionString);
                    defaultSQLconnection.Open();
                    System.Data.SqlClient.SqlCommand defaultSQLcommand = new System.Data.SqlClient.SqlCommand(sql, defaultSQLconnection);
                    System.Data.SqlClient.SqlDataReader defaultSQLreader = null;
                    return DB_TO_JSON(defaultSQLconnection, defaultSQLcommand, defaultSQLreader);
            }
        }
        /// <summary>
        /// Only "string" produces a quote character; "number", null and any other value produce
        /// nothing.
        /// </summary>
        public String checktype(String where_type)
        {
            switch (where_type)
            {
                case "string":
                    return "'";
                case "number":
                    return "";
                default:
                    return "";
            }
        }
        /// <summary>
        /// Only the exact lowercase "like" gets wildcards around the value; "LIKE" gets none.
        /// </summary>
        public String checkoperator(String where_operator)
        {
            if (where_operator == "like") { 
                return "%";
            }
            return "";
        }
        /// <summary>
        /// Single quotes are doubled, so O'Neil becomes O''Neil. MySQL also treats backslash as an
        /// escape, so a\b becomes a\\b there.
        /// </summary>
        private String escapevalue(String value)
        {
            if (value == null) {
                // Null passes through; concatenation then treats it as empty text.
                return null;
            }
            String escaped = value.Replace("'", "''");
            if (_configuration["ReportDatabaseType"] == "mysql") {
                escaped = escaped.Replace("\\", "\\\\");
            }
            return escaped;
        }
        private String checknumber(String value)
        {
            // Invariant culture with Float style accepts a sign, a decimal point and an exponent
            // ("-1.5", "1e3") but not "1,5". Accepted text is returned unchanged.
            if (decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out _)) {
                return value;
            }
            return "NULL";
        }
        /// <summary>
        /// The reader is dynamic so one routine serves all provider reader types through their
        /// string indexers.
        /// </summary>
        private Dictionary<string,object> SerializeRow(
            IEnumerable<string> cols, dynamic reader,bool convallstrings)
        {
            var result = new Dictionary<string, object>();
            foreach (var col in cols)
                if (convallstrings)
                {
                    // DBNull.ToString gives an empty string, so NULL columns become "" in this
                    // mode.
                    result.Add(col, reader[col].ToString());
                } else { 
                    // A result set with duplicate column names makes Add throw ArgumentException.
                    result.Add(col, reader[col]);
                }
            return result;
        }
        /// <summary>
        /// Taking dynamic arguments lets each provider's connection, command and reader types share
        /// this code. The using block disposes the connection even when execution throws.
        /// </summary>
        List<Dictionary<string, object>> DB_TO_JSON(dynamic connection, dynamic command, dynamic dataReader)
        {
            using (connection)
            {
                // Convert.ToBoolean returns false for a missing setting, accepts "true" in any
                // case, and throws FormatException on other text.
                Boolean convallfields = System.Convert.ToBoolean(_configuration["ConvertAllFieldsToString"]);
                var rows = new List<Dictionary<string, object>>();               
                var cols = new List<string>();
                using (dataReader = command.ExecuteReader())
                {
                    // Column names are read once, before the first row, and reused for every row.
                    for (int i = 0; i < dataReader.FieldCount; i++)
                        cols.Add(dataReader.GetName(i));
                    while (dataReader.Read()) 
                       rows.Add(SerializeRow(cols, dataReader,convallfields));


                }
                connection.Close();
                   
                // The rows are fully buffered in memory, so the returned list does not depend on
                // the closed connection.
                return rows;
            }
        }
    }
}
