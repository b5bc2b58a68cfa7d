/*
 * Describes one label as a row of the Labels set in MyDbContext; besides the integer id, every
 * field is held as a string.
 */
namespace blabels.Model
{
    public class Label
    {
        public int id { get; set; }
        public string barcode { get; set; }
        public string description { get; set; }
        public string price { get; set; }
        public string weight { get; set; }
        public string pp_weight { get; set; }
        public string weight_type { get; set; }
        public string pp_calculated { get; set; }
    }
}
