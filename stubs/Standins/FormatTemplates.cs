// TEMPORARY — filled in by its issue (see README).
namespace Standins;

public static class FormatTemplates
{
    public static void MapFormatTemplates(this WebApplication app)
    {
    }
}
