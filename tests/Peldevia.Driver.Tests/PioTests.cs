/*
 * Checks that Pio port access succeeds only between InitializeWinIo and ShutdownWinIo, and that
 * values written with sizes 1 and 2 read back unchanged.
 */
using System;
using Xunit;

namespace Peldevia.Driver.Tests
{
    public class PioTests
    {
        [Fact]
        public unsafe void PortValuesRoundTripOnlyWhileInitialized()
        {
            UInt32 value = 0;
            Assert.False(Pio.SetPortVal(0x378, 0x5A, 1));

            Assert.True(Pio.InitializeWinIo());
            Assert.True(Pio.SetPortVal(0x378, 0x5A, 1));
            Assert.True(Pio.GetPortVal(0x378, &value, 1));
            Assert.Equal(0x5Au, value);
            Assert.True(Pio.SetPortVal(0x300, 0xBEEF, 2));
            Assert.True(Pio.GetPortVal(0x300, &value, 2));
            Assert.Equal(0xBEEFu, value);

            Pio.ShutdownWinIo();
            Assert.False(Pio.GetPortVal(0x378, &value, 1));
        }
    }
}
