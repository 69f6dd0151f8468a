// Stand-in for NI-488.2's .NET assembly (NationalInstruments.NI4882): no GPIB board here.
// The instrument at a primary address is the function in Instruments that answers what was written to it.
using System;
using System.Collections.Generic;
using System.Text;

namespace NationalInstruments.NI4882
{
    public enum TimeoutValue
    {
        T1s
    }

    public class Device : IDisposable
    {
        public static readonly Dictionary<Int32, Func<String, String>> Instruments = new Dictionary<Int32, Func<String, String>>();

        private readonly Int32 primaryAddress;
        private String answer;

        public Device(Int32 boardNumber, Byte primaryAddress, Byte secondaryAddress, TimeoutValue timeoutValue)
        {
            this.primaryAddress = primaryAddress;
        }

        public void Clear()
        {
            // A missing listener throws InvalidOperationException in this stub, while NI-488.2
            // reports it as a GpibException.
            if (!Instruments.ContainsKey(primaryAddress))
                throw new InvalidOperationException(String.Format("No listener at address {0}", primaryAddress));
            answer = null;
        }

        public void Write(String data)
        {
            answer = Instruments[primaryAddress](data);
        }

        public void Write(Byte[] data)
        {
            Write(Encoding.ASCII.GetString(data));
        }

        public String ReadString()
        {
            if (answer == null)
                throw new TimeoutException("Read timed out");
            String data = answer;
            answer = null;
            return data;
        }

        public void Dispose()
        {
        }
    }
}
