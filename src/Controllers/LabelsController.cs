/*
 * Serves label data over HTTP GET from an external database picked by the DatabaseType setting:
 * SQL Server, MySQL, Firebird, or Access through ODBC or OLE DB. Each data endpoint reads the
 * default connection string and Query from configuration, opens a matching connection and command,
 * and passes them to a helper that takes them as dynamic, runs the query and disposes the
 * connection. One helper returns the rows as dictionaries that become JSON. The other rebuilds
 * labels.db from the rows through MyDbContext and returns the file's bytes; a static lock lets
 * only one request do this at a time. Template endpoints list the files in a LabelTemplates folder
 * under the app's base directory, and parse XML templates for page size and field layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using blabels.Db;
using Microsoft.AspNetCore.Http;
using System.IO;
using MySql.Data.MySqlClient;
using Microsoft.EntityFrameworkCore;
using EFCore.BulkExtensions;
using System.Text;
using System.Xml;
using blabels.Model;

namespace blabels.Controllers
{
    /// <summary>
    /// Result of GetCount: one number that the configured test query returned, serialized as JSON.
    /// </summary>
    public class DbCount
    {
        public int count { get; set; }
    }

    public class LabelsController : ControllerBase
    {
        private IConfiguration _configuration;
        private readonly ILogger<LabelsController> _logger;
        // labels.db is one file for all requests, so one export at a time writes and reads it.
        private static readonly System.Threading.Lock sqliteLock = new System.Threading.Lock();
        public LabelsController(ILogger<LabelsController> logger, IConfiguration Configuration)
        {
            _logger = logger;
            _configuration = Configuration;
        }
        /// <summary>
        /// Builds one dictionary for the current row, keyed by column name. With convallstrings
        /// each value goes through ToString, so a database null becomes "" and numbers take the
        /// current culture's format. Otherwise the provider's raw value is stored. If two columns
        /// share a name, Dictionary.Add throws ArgumentException.
        /// </summary>
        private Dictionary<string, Object> SerializeRow(IEnumerable<string> cols, dynamic reader, bool convallstrings)
        {
            var result = new Dictionary<string, Object>();
            foreach (var col in cols)
            {
                if (convallstrings)
                {
                    result.Add(col, reader[col].ToString());
                }
                else
                {
                    result.Add(col, reader[col]);
                }
            }
            return result;
        }
        /// <summary>
        /// Reads every remaining row of a reader the caller opened and still owns; this method
        /// never closes the reader or its connection. Column names are taken once, before the first
        /// Read, and reused for every row.
        /// </summary>
        public IEnumerable<Dictionary<string, Object>> Serialize(dynamic reader)
        {
            // A missing setting gives false. Any text other than true or false (case-insensitive)
            // makes Convert.ToBoolean throw FormatException.
            bool convAllStrings = Convert.ToBoolean(_configuration["ConvertAllFieldsToString"]);
            var results = new List<Dictionary<string, Object>>();
            var cols = new List<string>();
            for (var i = 0; i < reader.FieldCount; i++)
                cols.Add(reader.GetName(i));

            while (reader.Read())
                results.Add(SerializeRow(cols, reader, convAllStrings));
            return results;
        }

        /// <summary>
        /// Runs DbConnectionTestQuery and unboxes its first cell as int. The provider must return a
        /// boxed Int32; a long or decimal throws InvalidCastException. A query with no rows gives
        /// null, and unboxing null throws NullReferenceException.
        /// </summary>
        public DbCount DB_MSSQL_COUNT(string conString)
        {
            using (SqlConnection conn = new SqlConnection(conString))
            {
                conn.Open();
                string query = _configuration["DbConnectionTestQuery"];
                SqlCommand command = new SqlCommand(query, conn);
                int count = (int)command.ExecuteScalar();
                DbCount _dbCount = new DbCount();
                _dbCount.count = count;
                conn.Close();
                return _dbCount;
            }
        }
        /// <summary>
        /// The MySQL variant unboxes the scalar as long and then narrows it to int. In the default
        /// unchecked context, a count above int.MaxValue wraps instead of throwing.
        /// </summary>
        public DbCount DB_MYSQL_COUNT(string conString)
        {
            using (MySqlConnection conn = new MySqlConnection(conString))
            {
                conn.Open();
                string query = _configuration["DbConnectionTestQuery"];
                MySqlCommand command = new MySqlCommand(query, conn);
                long count = (long)command.ExecuteScalar();
                DbCount _dbCount = new DbCount();
                _dbCount.count = (int)count;
                conn.Close();
                return _dbCount;
            }
        }
        /// <summary>
        /// Same contract as the SQL Server variant: the Firebird provider must hand back a boxed
        /// Int32 for the cast to succeed.
        /// </summary>
        public DbCount DB_FIREBIRD_COUNT(string conString)
        {
            using (FirebirdSql.Data.FirebirdClient.FbConnection conn = new FirebirdSql.Data.FirebirdClient.FbConnection(conString))
            {
                conn.Open();
                string query = _configuration["DbConnectionTestQuery"];
                FirebirdSql.Data.FirebirdClient.FbCommand command = new FirebirdSql.Data.FirebirdClient.FbCommand(query, conn);
                int count = (int)command.ExecuteScalar();
                DbCount _dbCount = new DbCount();
                _dbCount.count = count;
                conn.Close();
                return _dbCount;
            }
        }
        /// <summary>
        /// ODBC variant. The connection string must name a working ODBC driver, and the scalar must
        /// unbox to int.
        /// </summary>
        public DbCount DB_ACCESS_ODBC_COUNT(string conString)
        {
            using (System.Data.Odbc.OdbcConnection conn = new System.Data.Odbc.OdbcConnection(conString))
            {
                conn.Open();
                string query = _configuration["DbConnectionTestQuery"];
                System.Data.Odbc.OdbcCommand command = new System.Data.Odbc.OdbcCommand(query, conn);
                int count = (int)command.ExecuteScalar();
                DbCount _dbCount = new DbCount();
                _dbCount.count = count;
                conn.Close();
                return _dbCount;
            }
        }
        /// <summary>
        /// OLE DB variant, with the same int-unboxing rule as the others.
        /// </summary>
        public DbCount DB_ACCESS_OLEDB_COUNT(string conString)
        {
            using (System.Data.OleDb.OleDbConnection conn = new System.Data.OleDb.OleDbConnection(conString))
            {
                conn.Open();
                string query = _configuration["DbConnectionTestQuery"];
                System.Data.OleDb.OleDbCommand command = new System.Data.OleDb.OleDbCommand(query, conn);
                int count = (int)command.ExecuteScalar();
                DbCount _dbCount = new DbCount();
                _dbCount.count = count;
                conn.Close();
                return _dbCount;
            }
        }
        /// <summary>
        /// Returns the text after the first '=' in the first entry that contains the key anywhere.
        /// For example, ["fontSize=14","fontStyle=1"] with "fontSize" gives "14". If nothing
        /// matches, it returns "". If the matching entry has no '=', indexing [1] throws
        /// IndexOutOfRangeException. If it has several, only the part between the first and second
        /// '=' is returned.
        /// </summary>
        public string search_array_for(string[] stringArray, string stringToCheck)
        {
            foreach (string stringToCompare in stringArray)
            {
                if (stringToCompare.Contains(stringToCheck))
                {
                    return stringToCompare.Split('=')[1];
                }
            }

            return "";
        }

        [HttpGet("labels/templates/xml", Name = "xmltemplates")]
        [Produces("application/json")]
        public ActionResult ListXMLTemplates()
        {
            _logger.LogInformation("ListXMLTemplates");
            // Plain concatenation, so this depends on BaseDirectory ending with a directory
            // separator.
            var templatesPath = AppContext.BaseDirectory + "LabelTemplates";
            var ret = new List<LabelTemplate>();

            foreach (var file in Directory.GetFiles(templatesPath, "*.xml").Select(Path.GetFileName))
            {
                LabelTemplate template = new LabelTemplate();
                List<LabelTemplateFields> templateFields = new List<LabelTemplateFields>();
                StringBuilder sb = new StringBuilder();
                XmlDocument xmlDoc = new XmlDocument();
                // With no resolver, XmlDocument does not fetch external DTDs or entities named in
                // the template.
                xmlDoc.XmlResolver = null;
                xmlDoc.Load(templatesPath + "/" + file);

                // Absolute XPath from the document root. If a template lacks this node or its
                // pageWidth or pageHeight attribute, a NullReferenceException aborts the whole
                // listing, not just that file.
                XmlNode dia = xmlDoc.DocumentElement.SelectSingleNode("/mxfile/diagram/mxGraphModel");
                template.width = dia.Attributes.GetNamedItem("pageWidth").Value;
                template.height = dia.Attributes.GetNamedItem("pageHeight").Value;
                // Each object element becomes one field, and its label_id attribute becomes the
                // field name.
                XmlNodeList nodes = xmlDoc.DocumentElement.SelectNodes("/mxfile/diagram/mxGraphModel/root/object");
                foreach (XmlNode node in nodes)

                {
                    LabelTemplateFields labelTemplateFields = new LabelTemplateFields();
                    labelTemplateFields.name = node.Attributes.GetNamedItem("label_id").Value;
                    LabelTemplateFieldsDesign labelTemplateFieldsDesign = new LabelTemplateFieldsDesign();
                    // Coordinates come from the first child of the object's first child, and the
                    // style from the object's first child. Templates must keep that nesting, or
                    // these lookups fail with NullReferenceException.
                    labelTemplateFieldsDesign.left = node.FirstChild.FirstChild.Attributes.GetNamedItem("x").Value;
                    labelTemplateFieldsDesign.top = node.FirstChild.FirstChild.Attributes.GetNamedItem("y").Value;
                    // The style is a list of key=value pairs separated by ';'. For
                    // "fontSize=14;fontStyle=1;", fontsize becomes "14" and fontstyle "1". A
                    // trailing ';' leaves an empty entry, which matches no key.
                    string[] styleArray = node.FirstChild.Attributes.GetNamedItem("style").Value.Split(";");
                    labelTemplateFieldsDesign.fontsize = search_array_for(styleArray, "fontSize");
                    labelTemplateFieldsDesign.fontstyle = search_array_for(styleArray, "fontStyle");
                    labelTemplateFields.design = labelTemplateFieldsDesign;
                    templateFields.Add(labelTemplateFields);
                }
                // The name includes the file extension, such as "shelf.xml".
                template.name = file;
                template.fields = templateFields;
                ret.Add(template);
            }
            return Ok(ret);
        }

        /// <summary>
        /// Returns PRN templates by file name only; their contents are never opened.
        /// </summary>
        [HttpGet("labels/templates/prn", Name = "prntemplates")]
        [Produces("application/json")]
        public ActionResult ListPRNTemplates()
        {
            _logger.LogInformation("ListPRNTemplates");
            var templatesPath = AppContext.BaseDirectory + "LabelTemplates";
            var ret = new List<LabelTemplate>();
            foreach (var file in Directory.GetFiles(templatesPath, "*.prn").Select(Path.GetFileName))
            {
                LabelTemplate template = new LabelTemplate();
                template.name = file;
                ret.Add(template);
            }
            return Ok(ret);
        }

        /// <summary>
        /// Dispatches on DatabaseType to build a provider-specific connection and command. A
        /// missing or unknown value falls back to SQL Server. The connection is opened here, but
        /// DB_TO_SQLITE disposes it.
        /// </summary>
        [HttpGet("labels/sqlite/", Name = "sqlite")]
        public FileResult GetSQLite()
        {
            _logger.LogInformation("GetSQLite");
            string dbName = "labels.db";
            string conStr = _configuration["ConnectionStrings:DefaultConnection"];
            string query = _configuration["Query"];
            switch (_configuration["DatabaseType"])
            {
                case "mssql":
                    SqlConnection connectionMssql = new SqlConnection(conStr);
                    connectionMssql.Open();
                    SqlCommand commandMssql = new SqlCommand(query, connectionMssql);
                    // The reader variable starts as null because DB_TO_SQLITE assigns it from
                    // ExecuteReader. It is never used before that.
                    SqlDataReader dataReaderMssql = null;
                    return DB_TO_SQLITE(connectionMssql, commandMssql, dataReaderMssql, dbName);
                case "access_odbc":
                    System.Data.Odbc.OdbcConnection connectionAccessODBC = new System.Data.Odbc.OdbcConnection(conStr);
                    connectionAccessODBC.Open();
                    System.Data.Odbc.OdbcCommand commandAccessODBC = new System.Data.Odbc.OdbcCommand(query, connectionAccessODBC);
                    System.Data.Odbc.OdbcDataReader dataReaderAccessODBC = null;
                    return DB_TO_SQLITE(connectionAccessODBC, commandAccessODBC, dataReaderAccessODBC, dbName);
                case "access_oledb":
                    System.Data.OleDb.OleDbConnection connectionAccessOLEDB = new System.Data.OleDb.OleDbConnection(conStr);
                    connectionAccessOLEDB.Open();
                    System.Data.OleDb.OleDbCommand commandAccessOLEDB = new System.Data.OleDb.OleDbCommand(query, connectionAccessOLEDB);
                    System.Data.OleDb.OleDbDataReader dataReaderAccessOLEDB = null;
                    return DB_TO_SQLITE(connectionAccessOLEDB, commandAccessOLEDB, dataReaderAccessOLEDB, dbName);
                case "mysql":
                    MySqlConnection connectionMysql = new MySqlConnection(conStr);
                    connectionMysql.Open();
                    MySqlCommand commandMysql = new MySqlCommand(query, connectionMysql);
                    MySqlDataReader dataReaderMysql = null;
                    return DB_TO_SQLITE(connectionMysql, commandMysql, dataReaderMysql, dbName);
                case "firebird":
                    FirebirdSql.Data.FirebirdClient.FbConnection connectionFirebird = new FirebirdSql.Data.FirebirdClient.FbConnection(conStr);
                    connectionFirebird.Open();
                    FirebirdSql.Data.FirebirdClient.FbCommand commandFirebird = new FirebirdSql.Data.FirebirdClient.FbCommand(query, connectionFirebird);
                    FirebirdSql.Data.FirebirdClient.FbDataReader dataReaderFirebird = null;
                    return DB_TO_SQLITE(connectionFirebird, commandFirebird, dataReaderFirebird, dbName);
                default:
                    SqlConnection connection = new SqlConnection(conStr);
                    connection.Open();
                    SqlCommand command = new SqlCommand(query, connection);
                    SqlDataReader dataReader = null;
                    return DB_TO_SQLITE(connection, command, dataReader, dbName);
            }
        }
        /// <summary>
        /// Reads every source row into Label objects, then rebuilds labels.db and returns its bytes
        /// as a download. The steps run in this order so the source connection is released before
        /// the local file is written.
        /// </summary>
        private FileResult DB_TO_SQLITE(dynamic connection, dynamic command, dynamic dataReader, string dbName)
        {
            var labelsList = new List<Label>();
            // The lock is held from here to the method's end, so deleting, inserting and reading
            // the file happen as one unit per request. Another request's delete cannot remove the
            // file while this one reads it. The source connection was already opened by the
            // caller, so it stays open while a request waits here.
            using var sqliteScope = sqliteLock.EnterScope();
            using (connection)
            {
                // Deleting first makes EnsureCreated build an empty schema, so the Any() check
                // below passes and the fresh rows get inserted. If an old file with rows were left
                // in place, the insert would be skipped and stale data returned.
                if (System.IO.File.Exists(dbName))
                {
                    System.IO.File.Delete(dbName);
                }
                // Ids are assigned 1, 2, 3… in the order the reader returns rows, not taken from
                // the source.
                int id = 1;
                using (dataReader = command.ExecuteReader())
                {
                    while (dataReader.Read())
                    {
                        // Columns are read by position, so Query must return at least seven
                        // columns in this order: barcode, description, price, weight, pp_weight,
                        // weight_type, pp_calculated. Fewer columns throws
                        // IndexOutOfRangeException. Every value is stored as text, and database
                        // nulls become "".
                        Label _label = new Label()
                        {
                            id = id,
                            barcode = dataReader.GetValue(0).ToString(),
                            description = dataReader.GetValue(1).ToString(),
                            price = dataReader.GetValue(2).ToString(),
                            weight = dataReader.GetValue(3).ToString(),
                            pp_weight = dataReader.GetValue(4).ToString(),
                            weight_type = dataReader.GetValue(5).ToString(),
                            pp_calculated = dataReader.GetValue(6).ToString()
                        };
                        labelsList.Add(_label);
                        id++;
                    }
                }


                connection.Close();
            }

            using (var context = new MyDbContext())
            {
                // Turning off change detection avoids scanning tracked entities during the
                // context's work. Rows go in through BulkInsert, not SaveChanges.
                context.ChangeTracker.AutoDetectChangesEnabled = false; // performance boost
                var existingLabels = context.Labels.AsNoTracking();
                // Creates the schema when the database does not exist yet; because of the delete
                // above, that is the case on every call.
                context.Database.EnsureCreated();
                // The insert runs only when the Labels table is empty. An empty source result
                // leaves an empty table that is still returned.
                if (!context.Labels.Any())
                {
                    context.BulkInsert(labelsList);
                }
            }
            string contentType = "application/x-msdownload";
            // Read after the context is disposed, so the insert has finished writing to the file.
            var bytes = System.IO.File.ReadAllBytes(dbName);
            return File(bytes, contentType, dbName);
        }

        /// <summary>
        /// Uses the same DatabaseType dispatch, with SQL Server as the fallback. The result is
        /// whatever the configured test query returns, not necessarily the number of rows Query
        /// yields.
        /// </summary>
        [HttpGet("labels/count/", Name = "count")]
        [Produces("application/json")]
        public DbCount GetCount()
        {
            _logger.LogInformation("Count");
            string conStr = _configuration["ConnectionStrings:DefaultConnection"];
            switch (_configuration["DatabaseType"])
            {
                case "mssql":
                    return DB_MSSQL_COUNT(conStr);
                case "access_oledb":
                    return DB_ACCESS_OLEDB_COUNT(conStr);
                case "access_odbc":
                    return DB_ACCESS_ODBC_COUNT(conStr);
                case "mysql":
                    return DB_MYSQL_COUNT(conStr);
                case "firebird":
                    return DB_FIREBIRD_COUNT(conStr);
                default:
                    return DB_MSSQL_COUNT(conStr);
            }
        }
        /// <summary>
        /// Returns every row of Query as a list of column-name-to-value dictionaries. The
        /// connection setup mirrors GetSQLite, but no local file or lock is involved.
        /// </summary>
        [HttpGet("labels/", Name = "label")]
        [Produces("application/json")]
        public IEnumerable<Dictionary<string, Object>> Get()
        {
            _logger.LogInformation("Label");
            string conStr = _configuration["ConnectionStrings:DefaultConnection"];
            string query = _configuration["Query"];
            switch (_configuration["DatabaseType"])
            {
                case "mssql":
                    SqlConnection connectionMssql = new SqlConnection(conStr);
                    connectionMssql.Open();
                    SqlCommand commandMssql = new SqlCommand(query, connectionMssql);
                    SqlDataReader dataReaderMssql = null;
                    return DB_TO_JSON(connectionMssql, commandMssql, dataReaderMssql);
                case "access_odbc":
                    System.Data.Odbc.OdbcConnection connectionAccessODBC = new System.Data.Odbc.OdbcConnection(conStr);
                    connectionAccessODBC.Open();
                    System.Data.Odbc.OdbcCommand commandAccessODBC = new System.Data.Odbc.OdbcCommand(query, connectionAccessODBC);
                    System.Data.Odbc.OdbcDataReader dataReaderAccessODBC = null;
                    return DB_TO_JSON(connectionAccessODBC, commandAccessODBC, dataReaderAccessODBC);
                case "access_oledb":
                    System.Data.OleDb.OleDbConnection connectionAccessOLEDB = new System.Data.OleDb.OleDbConnection(conStr);
                    connectionAccessOLEDB.Open();
                    System.Data.OleDb.OleDbCommand commandAccessOLEDB = new System.Data.OleDb.OleDbCommand(query, connectionAccessOLEDB);
                    System.Data.OleDb.OleDbDataReader dataReaderAccessOLEDB = null;
                    return DB_TO_JSON(connectionAccessOLEDB, commandAccessOLEDB, dataReaderAccessOLEDB);
                case "mysql":
                    MySqlConnection connectionMysql = new MySqlConnection(conStr);
                    connectionMysql.Open();
                    MySqlCommand commandMysql = new MySqlCommand(query, connectionMysql);
                    MySqlDataReader dataReaderMysql = null;
                    return DB_TO_JSON(connectionMysql, commandMysql, dataReaderMysql);
                case "firebird":
                    FirebirdSql.Data.FirebirdClient.FbConnection connectionFirebird = new FirebirdSql.Data.FirebirdClient.FbConnection(conStr);
                    connectionFirebird.Open();
                    FirebirdSql.Data.FirebirdClient.FbCommand commandFirebird = new FirebirdSql.Data.FirebirdClient.FbCommand(query, connectionFirebird);
                    FirebirdSql.Data.FirebirdClient.FbDataReader dataReaderFirebird = null;
                    return DB_TO_JSON(connectionFirebird, commandFirebird, dataReaderFirebird);
                default:
                    SqlConnection connection = new SqlConnection(conStr);
                    connection.Open();
                    SqlCommand command = new SqlCommand(query, connection);
                    SqlDataReader dataReader = null;
                    return DB_TO_JSON(connection, command, dataReader);
            }
        }
        /// <summary>
        /// Disposes the passed connection on every exit, including exceptions from ExecuteReader or
        /// Read. Rows are fully copied into a list before the connection closes, so the returned
        /// sequence stays valid after disposal.
        /// </summary>
        private IEnumerable<Dictionary<string, Object>> DB_TO_JSON(dynamic connection, dynamic command, dynamic dataReader)
        {
            using (connection)
            {
                // Read on each request, so a change to ConvertAllFieldsToString takes effect
                // without a restart, as long as the configuration source reloads.
                bool convAllStrings = Convert.ToBoolean(_configuration["ConvertAllFieldsToString"]);
                var results = new List<Dictionary<string, Object>>();
                var cols = new List<string>();
                using (dataReader = command.ExecuteReader())
                {
                    // Column names are captured once per query and shared by every SerializeRow
                    // call. A query returning zero rows still fills cols but yields an empty list.
                    for (var i = 0; i < dataReader.FieldCount; i++)
                        cols.Add(dataReader.GetName(i));
                    while (dataReader.Read())
                    {
                        results.Add(SerializeRow(cols, dataReader, convAllStrings));
                    }
                }
                connection.Close();
                return results;
            }
        }
    }
}
