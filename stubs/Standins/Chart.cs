// TEMPORARY — filled in by its issue (see README).
namespace Standins;

public static class Chart
{
    public static void MapChart(this WebApplication app)
    {
    }
}
