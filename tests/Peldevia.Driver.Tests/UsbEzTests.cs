/*
 * Checks that UsbEz opens only once, round-trips a value at I2C address 0x51, returns data written
 * on pipe 2 when reading pipe 6 until Resetpipe empties it, refuses I2C after Close, and opens
 * through Init.
 */
using System;
using Xunit;

namespace Peldevia.Driver.Tests
{
    public class UsbEzTests
    {
        [Fact]
        public void OpenBoardRoundTripsI2CAndBulkData()
        {
            UsbEz board = new UsbEz();
            Assert.True(board.Open());
            Assert.False(board.Open());

            Assert.True(board.I2CWrite(0x51, 0xA5));
            Assert.Equal(0xA5, board.I2CRead(0x51));
            Assert.Equal(0xA5, board.Run(0x51));

            Byte[] buffer = new Byte[2];
            Assert.True(board.BulkWrite(2, new Byte[] { 1, 2, 3 }, 3));
            // Only 2 of the 3 written bytes are read. After Resetpipe(6), nothing is left and
            // BulkRead fails.
            Assert.True(board.BulkRead(6, buffer, 2));
            Assert.Equal(new Byte[] { 1, 2 }, buffer);
            Assert.True(board.Resetpipe(6));
            Assert.False(board.BulkRead(6, buffer, 2));

            Assert.True(board.Close());
            Assert.False(board.I2CWrite(0x51, 0));
        }

        [Fact]
        public void InitDownloadsFirmwareAndOpensAgain()
        {
            UsbEz board = new UsbEz();
            Assert.True(board.Init(new Byte[4096], "FX2", "1.0"));
            Assert.True(board.I2CWrite(0x10, 1));
            Assert.True(board.Close());
        }
    }
}
