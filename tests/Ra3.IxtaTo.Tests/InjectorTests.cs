/*
 * Checks that WaitForNoRa3Running gives NoRa3 at once, assuming no ra3_1.12.game process runs on
 * the test machine.
 */
using System.Threading.Tasks;
using Ra3.IxtaTo.Shared;
using Xunit;

namespace Ra3.IxtaTo.Tests
{
    public class InjectorTests
    {
        [Fact]
        public async Task NoGameRunningGivesNoRa3()
        {
            Assert.Equal(Injector.NoRa3Type.NoRa3, await new Injector().WaitForNoRa3Running());
        }
    }
}
