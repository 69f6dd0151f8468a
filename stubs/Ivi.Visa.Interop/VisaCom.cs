// Stand-in for the VISA COM interop assembly (Ivi.Visa.Interop): no COM and no GPIB board here.
// The instrument at GPIB0::N is the function in ResourceManagerClass.Instruments[N] that answers what was written to it.
using System;
using System.Collections.Generic;
using System.Text;

namespace Ivi.Visa.Interop
{
    public enum AccessMode
    {
        NO_LOCK
    }

    public interface IMessage
    {
        void Write(ref Byte[] buffer, Int32 count);
        String ReadString(Int32 count);
        void Clear();
    }

    public interface FormattedIO488
    {
        IMessage IO { get; set; }
        void WriteString(String data, Boolean flushAndEND);
        String ReadString();
    }

    public interface ResourceManager
    {
        IMessage Open(String resourceName, AccessMode mode, Int32 openTimeout, String optionString);
    }

    public class FormattedIO488Class : FormattedIO488
    {
        public IMessage IO { get; set; }

        public void WriteString(String data, Boolean flushAndEND)
        {
            Byte[] buffer = Encoding.ASCII.GetBytes(data);
            IO.Write(ref buffer, buffer.Length);
        }

        public String ReadString()
        {
            return IO.ReadString(Int32.MaxValue);
        }
    }

    public class ResourceManagerClass : ResourceManager
    {
        public static readonly Dictionary<Int32, Func<String, String>> Instruments = new Dictionary<Int32, Func<String, String>>();

        /// <summary>
        /// Open ignores mode, timeout and options and parses everything after the first "::" as the
        /// address, so a resource string such as GPIB0::12::INSTR throws FormatException here,
        /// while VISA accepts it.
        /// </summary>
        public IMessage Open(String resourceName, AccessMode mode, Int32 openTimeout, String optionString)
        {
            Int32 address = Int32.Parse(resourceName.Substring(resourceName.IndexOf("::") + 2));
            if (!Instruments.ContainsKey(address))
                throw new InvalidOperationException("Resource not found: " + resourceName);
            return new Session(Instruments[address]);
        }

        private class Session : IMessage
        {
            private readonly Func<String, String> instrument;
            private String answer;

            public Session(Func<String, String> instrument)
            {
                this.instrument = instrument;
            }

            public void Write(ref Byte[] buffer, Int32 count)
            {
                answer = instrument(Encoding.ASCII.GetString(buffer, 0, count));
            }

            public String ReadString(Int32 count)
            {
                // A read with no answer pending throws TimeoutException at once, while VISA COM
                // waits out its timeout and reports a COM error.
                if (answer == null)
                    throw new TimeoutException("Read timed out");
                String data = answer.Length > count ? answer.Substring(0, count) : answer;
                answer = null;
                return data;
            }

            public void Clear()
            {
                answer = null;
            }
        }
    }
}
