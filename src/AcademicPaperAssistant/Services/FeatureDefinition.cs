/*
 * Holds the descriptive data of one feature as plain settable properties; strings start empty and
 * Icons starts as an empty dictionary rather than null.
 */
using System.Collections.Generic;

namespace AcademicPaperAssistant.Services
{
    public class FeatureDefinition
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Category { get; set; } = "";
        public string PageName { get; set; } = "";
        public string Description { get; set; } = "";
        public Dictionary<string, string> Icons { get; set; } = new();
        public bool IsFree { get; set; }
    }
}
