// TEMPORARY — filled in by its issue (see README).
namespace Standins;

public static class Sources
{
    public static void MapSources(this WebApplication app)
    {
    }
}
