using Xunit;

namespace com.quavilor.tv.hotkey_service.Tests
{
    public class PressTest
    {
        [Fact]
        public void UnassignedKeyToastsNoAppAssigned()
        {
            Assert.Equal(new[] { "launch org.tizen.alert-syspopup type=toast timeout=3 text=No app is assigned to this key. To assign one, open an app, then press and hold this key." }, Service.Run(Service.NewHost(), "press=red"));
        }
    }
}
