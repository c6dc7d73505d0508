using Xunit;

namespace ESPU.Tests
{
    public class USBDriveInfoTests
    {
        private static USBDriveInfo Drive(string serial, string pnpDeviceID)
        {
            return new USBDriveInfo("SanDisk Ultra USB Device", "E:", "STICK", serial, pnpDeviceID, 16000000000);
        }

        [Fact]
        public void EqualWhenSerialOrDeviceIdMatches()
        {
            Assert.True(Drive("1234", "USB\\A").Equals(Drive("1234", "USB\\B")));
            Assert.True(Drive("1234", "USB\\A").Equals(Drive("5678", "USB\\A")));
            Assert.False(Drive("1234", "USB\\A").Equals(Drive("5678", "USB\\B")));
            Assert.False(Drive("1234", "USB\\A").Equals("1234"));
        }

        [Fact]
        public void DisplayNameShowsNameLabelMegabytesAndLetter()
        {
            Assert.Equal("SanDisk Ultra USB Device (STICK) (15258Mb) (E:\\)", Drive("1234", "USB\\A").DisplayName);
        }
    }
}
