/*
 * Talks to one instrument over a GPIB board through the NI-488.2 Device class. GpibOpen creates
 * the device at the given primary and secondary address, clears it, and immediately queries its
 * identity with *idn?. GpibWrt and GpibRd then exchange strings or bytes, reporting failure
 * through a Boolean instead of exceptions. bConnected gates every write and read, and Dispose or
 * the finalizer release the device.
 */
using System;
using NationalInstruments.NI4882;

namespace Peldevia.Driver
{
    public class GpibNi : IDisposable
    {
        private const Int32 MAX_RD_BUF_SIZ = 1024;
        private const Int32 BDINDEX = 0; /* Board Index   */
        private const Int32 EOTMODE = 1; /* 1 = Enable the END message */
        private const Int32 EOSMODE = 0; /* 1 = Disable the EOS mode   */

        private Device device;

        private String[] ErrorMnemonic =
        {   "EDVR", "ECIC", "ENOL", "EADR", "EARG", "ESAC", "EABO",
                "ENEB", "EDMA", "",     "EOIP", "ECAP", "EFSO", "",
                "EBUS", "ESTB", "ESRQ", "",     "",     "",     "ETAB"
            };

        private Int32 pri_add, sec_add;
        public Boolean bConnected;
        public String Manufact = "";
        public String MdlNum = "";
        public String SerNum = "";
        public String FwRev = "";

        private String strErrMsg = "";
        private Boolean m_bDisposed = false;

        /// <summary>
        /// Releases the device if the object is collected without Dispose being called.
        /// </summary>
        ~GpibNi()
        {
            if (device != null)
                device.Dispose();
        }

        public Boolean GpibOpen(Int32 nPriAdd, Int32 nSecAdd)
        {
            pri_add = nPriAdd;
            sec_add = nSecAdd;

            try
            {
                // Uses board index 0 and a one-second I/O timeout. The addresses are cast to Byte,
                // so values above 255 keep only their low 8 bits.
                device = new Device(BDINDEX, (Byte)pri_add, (Byte)sec_add, TimeoutValue.T1s);
                device.Clear();
            }
            catch
            {
                strErrMsg = String.Format("Unable to open GPIB device (address: {0})", pri_add);
                return false;
            }

            // bConnected must be set before the identity query, because GpibWrt and GpibRd refuse
            // to run while it is false. If the query fails, the flag is reset and the device is
            // disposed.
            bConnected = true;
            if (!GpibIdn())
            {
                bConnected = false;
                device.Dispose();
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

            // The read's result is ignored; on failure strData is empty, and the check below
            // accepts that.
            GpibRd(out strData);

            // An empty or whitespace-only reply counts as success and leaves the identity fields
            // unchanged. TrimEnd(null) strips trailing white space.
            if (strData.TrimEnd(null) == "")
            {
                return true;
            }

            // A reply starting with F is accepted without parsing.
            if(strData.StartsWith("F"))
            {
                return true;
            }

            StringToken(strData, new Char[] { ',' }, out strRetAry, true);

            // The reply needs exactly four comma-separated fields, which fill manufacturer, model,
            // serial and firmware in order; a five-field reply makes the open fail.
            if (strRetAry.Length != 4)
            {
                return false;
            }

            
            Manufact= strRetAry[0];
            MdlNum = strRetAry[1];
            SerNum = strRetAry[2];
            FwRev = strRetAry[3];

            return true;
        }

        public Boolean GpibWrt(String strData)
        {
            if (!bConnected)
            {
                strErrMsg = String.Format("Unable to write to GPIB device (address: {0})", pri_add);
                return false;
            }

            try
            {
                // Device exceptions are swallowed here without recording a message.
                device.Write(strData);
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
                strErrMsg = String.Format("Unable to write to GPIB device (address: {0})", pri_add);
                return false;
            }

            try
            {
                device.Write(byteData);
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
                // This is not gated by bConnected. Before a successful GpibOpen the device is
                // null, and the resulting exception is caught and returns false.
                device.Clear();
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
                strErrMsg = String.Format("GPIB port is not open (address: {0})", pri_add);
                return false;
            }

            try
            {
                strData = device.ReadString();
            }
            catch
            {
                strData = "";
                strErrMsg = String.Format("Unable to read data from GPIB device (address: {0})", pri_add);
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

        /// <summary>
        /// Disposed becomes true only if a device existed when this ran. The device field is not
        /// cleared.
        /// </summary>
        public void Dispose()
        {
            if (device != null)
            {
                device.Dispose();
                m_bDisposed = true;
            }
        }

        public Boolean Disposed
        {
            get { return m_bDisposed; }
        }
    }
}
