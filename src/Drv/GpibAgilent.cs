/*
 * Talks to one GPIB instrument through the VISA COM library: a resource manager opens the resource
 * for the given address, and FormattedIO488 wraps it for string I/O. GpibOpen connects and at once
 * sends *idn? to fill the identity fields, as GpibNi does, but it takes a single address and
 * requires a minimum rather than an exact field count. bConnected gates writes and reads, and
 * failures come back as false with a message kept in strErrMsg.
 */
using System;
using Ivi.Visa.Interop;

namespace Peldevia.Drv
{
    public class GpibAgilent
    {
        private const Int32 MAX_RD_BUF_SIZ = 1024;
        private const Int32 BDINDEX = 0; /* Board Index   */
        private const Int32 EOTMODE = 1; /* 1 = Enable the END message */
        private const Int32 EOSMODE = 0; /* 1 = Disable the EOS mode   */

        private FormattedIO488 device;

        private String[] ErrorMnemonic =
        {   "EDVR", "ECIC", "ENOL", "EADR", "EARG", "ESAC", "EABO",
                "ENEB", "EDMA", "",     "EOIP", "ECAP", "EFSO", "",
                "EBUS", "ESTB", "ESRQ", "",     "",     "",     "ETAB"
            };

        public Boolean bConnected;
        public String Manufact = "";
        public String MdlNum = "";
        public String SerNum = "";
        public String FwRev = "";

        private String strErrMsg = "";

        public Boolean GpibOpen(Int32 GpibAddr)
        {
            try
            {
                device = new FormattedIO488Class();
                ResourceManager rm = new ResourceManagerClass();

                // Opens with no lock and a 1000 ms open timeout. The resource string uses board 0
                // and the primary address only, so address 5 gives GPIB0::5.
                device.IO = (IMessage)rm.Open("GPIB0::" + GpibAddr.ToString(), AccessMode.NO_LOCK, 1000, "");
            }
            catch
            {
                strErrMsg = String.Format("Unable to open GPIB device (address : {0})", GpibAddr);
                return false;
            }

            // The flag must be true before the identity query, because writes and reads are
            // refused while it is false. If the query fails, the flag is reset, but the session
            // object stays assigned.
            bConnected = true;
            if (!GpibIdn())
            {
                bConnected = false;
                return false;
            }

            return true;
        }

        public Boolean GpibIdn()
        {
            String strData;
            String[] strRetAry;

            if (!GpibWrt("*idn?"))
            {
                return false;
            }

            GpibRd(out strData);

            if (strData.TrimEnd(null) == "")
            {
                return true;
            }

            if (strData.StartsWith("F"))
            {
                return true;
            }

            StringToken(strData, new Char[] { ',' }, out strRetAry, true);

            // At least four fields are needed, and anything after the fourth is ignored, so a
            // five-field reply still succeeds.
            if (strRetAry.Length < 4)
            {
                return false;
            }

            Manufact = strRetAry[0];
            MdlNum = strRetAry[1];
            SerNum = strRetAry[2];
            FwRev = strRetAry[3];

            return true;
        }

        public Boolean GpibWrt(String strData)
        {
            if (!bConnected)
            {
                strErrMsg = String.Format("Unable to write to GPIB device (string : {0})", strData);
                return false;
            }

            try
            {
                // The second argument flushes the buffer and ends the message, so the instrument
                // receives a complete command.
                device.WriteString(strData, true);
            }
            catch
            {
                return false;
            }

            return true;
        }

        public Boolean GpibWrt(Byte[] byteData)
        {

            if (!bConnected)
            {
                // Formatting a byte array with {0} prints the array's type name, not its contents.
                strErrMsg = String.Format("Unable to write to GPIB device (byteData : {0})", byteData);
                return false;
            }

            try
            {
                // Skips the formatted layer and writes the raw bytes straight to the underlying
                // message session.
                device.IO.Write(ref byteData, byteData.Length);
            }
            catch
            {
                return false;
            }

            return true;
        }

        public Boolean GpibClr()
        {
            try
            {
                // This is not gated by bConnected. Before a successful open the device is null,
                // and the resulting exception is caught and returns false.
                device.IO.Clear();
            }
            catch
            {
                return false;
            }

            return true;
        }

        public Boolean GpibRd(out String strData)
        {
            if (!bConnected)
            {
                strData = "";
                // strData was just set to empty, so the message shows an empty string.
                strErrMsg = String.Format("GPIB port is not open (string : {0})", strData);
                return false;
            }

            try
            {
                strData = device.ReadString();
            }
            catch
            {
                strData = "";
                strErrMsg = String.Format("Unable to read data from GPIB device (string : {0})", strData);
                return false;
            }

            return true;
        }

        public void StringToken(String strSrc, Char[] chDeliminator, out String[] strRetAry, Boolean bAddEmpty)
        {
            if (bAddEmpty)
                strRetAry = strSrc.Split(chDeliminator);
            else
                strRetAry = strSrc.Split(chDeliminator, StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
