/*
 * Checks one case of BattlePace.Decision, which must return exactly 2 for these arguments.
 */
using Valrerex;
using Xunit;

namespace Valrerex.Tests
{
    public class BattlePaceTests
    {
        [Fact]
        public void DecisionForSimplePlayNotYetMadeAddsFraction()
        {
            Assert.Equal(2f, BattlePace.Decision(false, true, false, .5f));
        }
    }
}
