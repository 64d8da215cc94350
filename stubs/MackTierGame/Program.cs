/*
 * Stand-in for the game MackTierGame.exe, an engine build that is not in this repository: prints
 * the shop address and whether a shop token came, then exits 0.
 */
using System;

internal static class Program
{
    static int Main()
    {
        string url = Environment.GetEnvironmentVariable("MACK_TIER_SHOP_URL");
        Console.WriteLine(url == null ? "MackTierGame: no shop address" : "MackTierGame: shop " + url);
        Console.WriteLine(Environment.GetEnvironmentVariable("MACK_TIER_SHOP_TOKEN") == null
            ? "MackTierGame: no token" : "MackTierGame: token set");
        return 0;
    }
}
