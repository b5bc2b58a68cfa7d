/*
 * Describes a named report and its children, each with its own SQL, connection and optional where
 * filter, along with that filter's type and operator.
 */
using System.Collections.Generic;

namespace blabels.Model
{
    public class Report
    {
        public string name { get; set; }
        public List<ReportChild> childs { get; set; }
    }

    public class ReportChild
    {
        public string name { get; set; }
        public string sql { get; set; }
        public string connection { get; set; }
        public string where { get; set; }
        public string where_type { get; set; }
        public string where_operator { get; set; }
    }
}
