/*
 * Checks FTDIFinder against adapters listed in the FTD2XX_DEVICES variable, as
 * description|serial|port entries split by semicolons. The first matching description wins, giving
 * /dev/ttyUSB1; when nothing matches, the result is NO_DEVICE_FOUND with an empty port, and
 * finally clears the variable for other tests.
 */
using System;
using DeviceLocator;
using Xunit;

namespace Tests
{
    public class FtdiFinderTests
    {
        [Fact]
        public void FindsTheFirstAdapterWithThePrefix()
        {
            try
            {
                string port;
                Environment.SetEnvironmentVariable("FTD2XX_DEVICES", "USB Serial|A1|/dev/ttyUSB0;Speed Tech USB|B2|/dev/ttyUSB1;Speed Tech Two|C3|/dev/ttyUSB2");
                Assert.Equal(FTDIFinder.STATUS.DEVICE_FOUND, new FTDIFinder().FindDevice(out port));
                Assert.Equal("/dev/ttyUSB1", port);

                Environment.SetEnvironmentVariable("FTD2XX_DEVICES", "USB Serial|A1|/dev/ttyUSB0");
                Assert.Equal(FTDIFinder.STATUS.NO_DEVICE_FOUND, new FTDIFinder().FindDevice(out port));
                Assert.Equal("", port);
            }
            finally
            {
                Environment.SetEnvironmentVariable("FTD2XX_DEVICES", null);
            }
        }
    }
}
