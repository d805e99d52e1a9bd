/*
 * Plain data holder for one section record: an integer Id, ProjectId, title, content, status and
 * OrderIndex.
 */
namespace AcademicPaperAssistant
{
    public class TaskCheckpoint
    {
        public int Id { get; set; }
        public string ProjectId { get; set; }
        public string SectionTitle { get; set; }
        public string Content { get; set; }
        public string Status { get; set; }
        public int OrderIndex { get; set; }
    }
}
