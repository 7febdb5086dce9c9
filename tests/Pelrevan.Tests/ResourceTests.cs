/*
 * Checks that ResourceConexCC properties return their exact texts from the embedded resource,
 * quotes and spacing included, such as the prefix Program prints before each command.
 */
using Pelrevan.CONEXCC;
using Xunit;

namespace Pelrevan.Tests
{
    public class ResourceTests
    {
        [Fact]
        public void PropertiesReadTheirTextsFromTheEmbeddedResource()
        {
            Assert.Equal("The controller is in \"MOTOR ON\" state", ResourceConexCC.ControllerErrorC1);
            Assert.Equal("NOT REFERENCED state due to: MOTOR ON -> NOT REFERENCED on hardware disable", ResourceConexCC.ControllerState1E);
            Assert.Equal("ST", ResourceConexCC.StopMotion);
            Assert.Equal(" >  ", ResourceConexCC.Info_start_CMD);
        }
    }
}
