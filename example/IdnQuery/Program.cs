/*
 * Sends the SCPI identity query *IDN? through DrvSocket to the configured signal address, at the
 * port given as the first argument, prints the reply and returns 0, or prints the driver's error
 * and returns 1.
 */
using System;
using Peldevia.Driver;

namespace Peldevia.IdnQuery
{
    public class Program
    {
        public static Int32 Main(String[] args)
        {
            DrvSocket socket = new DrvSocket();
            String strData;
            Int32 nRx;

            if (socket.open(GlobalConfigData.Instance.oConfigData.Ip.Signal, args[0], 2000)
                && socket.send("*IDN?\n") && socket.receive(out strData, out nRx))
            {
                Console.Write(strData);
                socket.close();
                return 0;
            }

            Console.WriteLine(socket.get_err());
            return 1;
        }
    }
}
