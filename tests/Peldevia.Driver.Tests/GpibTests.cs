/*
 * Drives GpibNi and GpibAgilent against stub instruments registered by address. Each stub answers
 * "*idn?" with its identity string and answers anything else with "got " plus the text. Opening
 * must split the comma-separated identity into Manufact, MdlNum, SerNum and FwRev. The failing
 * cases use an unregistered address and an identity with five fields for GpibNi or three for
 * GpibAgilent. The registries are static and shared, so each test uses its own addresses.
 */
using System;
using Ivi.Visa.Interop;
using NationalInstruments.NI4882;
using Peldevia.Drv;
using Xunit;

namespace Peldevia.Driver.Tests
{
    public class GpibTests
    {
        private static Func<String, String> Instrument(String identity)
        {
            // The query must match lowercase "*idn?" exactly, with no terminator, or the identity
            // is not returned.
            return written => written == "*idn?" ? identity : "got " + written;
        }

        [Fact]
        public void GpibNiReadsIdentityThenExchanges()
        {
            Device.Instruments[7] = Instrument("Peldevia,PSU-1,SN042,1.2");
            GpibNi gpib = new GpibNi();

            Assert.True(gpib.GpibOpen(7, 0));
            Assert.Equal(new[] { "Peldevia", "PSU-1", "SN042", "1.2" }, new[] { gpib.Manufact, gpib.MdlNum, gpib.SerNum, gpib.FwRev });
            Assert.True(gpib.GpibWrt("VOLT?"));
            String answer;
            Assert.True(gpib.GpibRd(out answer));
            Assert.Equal("got VOLT?", answer);
        }

        [Fact]
        public void GpibNiOpenFailsWithoutInstrumentOrFourFieldIdentity()
        {
            Device.Instruments[9] = Instrument("Peldevia,PSU-1,SN042,1.2,extra");

            // No instrument is registered at address 8.
            Assert.False(new GpibNi().GpibOpen(8, 0));
            GpibNi gpib = new GpibNi();
            // The instrument answers, but its five-field identity is rejected, and bConnected
            // stays false.
            Assert.False(gpib.GpibOpen(9, 0));
            Assert.False(gpib.bConnected);
        }

        [Fact]
        public void GpibAgilentReadsIdentityThenExchanges()
        {
            ResourceManagerClass.Instruments[12] = Instrument("Peldevia,DMM-2,SN007,3.4");
            GpibAgilent gpib = new GpibAgilent();

            Assert.True(gpib.GpibOpen(12));
            Assert.Equal(new[] { "Peldevia", "DMM-2", "SN007", "3.4" }, new[] { gpib.Manufact, gpib.MdlNum, gpib.SerNum, gpib.FwRev });
            Assert.True(gpib.GpibWrt("MEAS?"));
            String answer;
            Assert.True(gpib.GpibRd(out answer));
            Assert.Equal("got MEAS?", answer);
        }

        [Fact]
        public void GpibAgilentOpenFailsWithoutInstrumentOrWithShortIdentity()
        {
            ResourceManagerClass.Instruments[14] = Instrument("Peldevia,DMM-2,SN007");

            // No instrument is registered at address 13.
            Assert.False(new GpibAgilent().GpibOpen(13));
            GpibAgilent gpib = new GpibAgilent();
            Assert.False(gpib.GpibOpen(14));
            Assert.False(gpib.bConnected);
        }
    }
}
