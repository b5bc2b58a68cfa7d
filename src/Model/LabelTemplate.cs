/*
 * Shapes a label template as the templates endpoint returns it: a name, width and height, plus
 * named fields that each carry a design giving position and font.
 */
using System.Collections.Generic;

namespace blabels.Model
{
    public class LabelTemplate
    {
        public string name { get; set; }
        public string width { get; set; }
        public string height { get; set; }
        public List<LabelTemplateFields> fields { get; set; }
    }

    public class LabelTemplateFields
    {
        public string name { get; set; }
        public LabelTemplateFieldsDesign design { get; set; }
    }

    public class LabelTemplateFieldsDesign
    {
        public string left { get; set; }
        public string top { get; set; }
        public string fontsize { get; set; }
        public string fontstyle { get; set; }
    }
}
