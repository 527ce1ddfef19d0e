namespace WiLauncher.StandIn;

public static class AccountRoutes
{
    public static void Map(WebApplication app)
    {
    }
}
