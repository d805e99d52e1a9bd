/*
 * Profile record that MainWindow serializes to, and reads from, the local user_info.json cache.
 */
namespace AcademicPaperAssistant
{
    public class UserInfo
    {
        public int Id { get; set; }
        public string? Username { get; set; }
        public string? Nickname { get; set; }
        public string? Email { get; set; }
        public string? Mobile { get; set; }
        public string? Avatar { get; set; }
    }
}
