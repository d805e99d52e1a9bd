/*
 * Carries one paper project's stored fields: Id defaults to a new GUID string and both timestamps
 * to the local time at construction, while the other strings start as null and the progress value
 * starts at zero.
 */
using System;

namespace AcademicPaperAssistant
{
    public class PaperProject
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string Title { get; set; }
        public string Discipline { get; set; }
        public string Difficulty { get; set; }
        public string CurrentStage { get; set; }
        public string Status { get; set; }
        public string TopicData { get; set; }
        public string ProposalData { get; set; }
        public string OutlineData { get; set; }
        public double TotalProgress { get; set; }
        public DateTime CreateTime { get; set; } = DateTime.Now;
        public DateTime LastUpdateTime { get; set; } = DateTime.Now;
    }
}
