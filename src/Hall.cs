/*
 * Names the community hub's tabs for the screens that open the hub from outside it: the front
 * tab is the trading post, where trades and trade offers are answered, and Challenge is the
 * leaderboard, whose commander profiles offer a duel.
 */
namespace Valrerex
{
    internal static class Hall
    {
        internal static class Tab
        {
            internal const int Community = 0, Trade = 0, Challenge = 2;
        }
    }
}
