/*
 * Holds the driver's connection settings and stores them as a SOAP-formatted file. ConfigData
 * groups the IP and GPIB settings, and each settings class fills in its own defaults in its
 * constructor. HelperConfigSerialize writes or reads that whole object graph in one call.
 * GlobalConfigData makes one shared instance on first use, and its constructor tries to load the
 * file; if loading fails, it keeps the default-filled ConfigData.
 */
using System;
using System.Xml.Serialization;

namespace Peldevia.Driver
{
    /// <summary>
    /// The SOAP formatter throws for types that lack this attribute. The class has no members, so
    /// it adds only an empty element to the file.
    /// </summary>
    [Serializable]
    public class SioData
    {
    }

    [Serializable]
    public class IpData
    {
        public String Signal;
        public String Psa;

        public IpData()
        {
            Signal = "192.168.10.104";
            Psa = "192.168.10.105";
        }
    }

    [Serializable]
    public class GpibData
    {
        public Int32 Power;
        public Int32 Multimeter;
        public Int32 Function;
        public Int32 Signal;
        public Int32 Spectrum;
        public Int32 SA;


        public GpibData()
        {
            Power = 1;
            Multimeter = 2;
            Function = 3;
            Signal = 4;
            Spectrum = 5;
            SA = 6;
        }
    }
    [Serializable]
    public class ConfigData
    {
        public SioData Sio;
        public IpData Ip;
        public GpibData Gpib;


        public ConfigData()
        {
            Sio = new SioData();
            Ip = new IpData();
            Gpib = new GpibData();
        }
    }

    public class HelperConfigSerialize
    {
        public ConfigData oData;
        /// <summary>
        /// The path is relative, so it is resolved against the process's current directory on every
        /// load and save.
        /// </summary>
        private readonly String fileName = "Settings.xml";

        public HelperConfigSerialize(ConfigData data)
        {
            oData = data;
        }

        //시리얼된 파일을 읽어서 객체로 변환한다.
        public Boolean LoadConfig()
        {
            // Any failure returns false and leaves oData as it was, so the caller keeps the object
            // it passed in. Failures include a missing file, a read error, or content that does
            // not cast to ConfigData.
            try
            {
                using (System.IO.Stream stream = new System.IO.FileStream(fileName, System.IO.FileMode.Open))
                {
                    System.Runtime.Serialization.IFormatter serializer = new
                      System.Runtime.Serialization.Formatters.Soap.SoapFormatter();
                    ConfigData config = (ConfigData)serializer.Deserialize(stream);

                    oData = config;
                    return true;
                }
            }
            catch
            {
                return false;
            }

        }


        //객체를 시리얼하여 파일에 저장한다.
        public void SaveConfig()
        {
            // FileMode.Create truncates an existing file, so each save replaces the whole file
            // with the current oData graph.
            using (System.IO.Stream stream = new System.IO.FileStream(fileName, System.IO.FileMode.Create))
            {
                System.Runtime.Serialization.IFormatter serializer = new
                  System.Runtime.Serialization.Formatters.Soap.SoapFormatter();
                serializer.Serialize(stream, oData);
            }
        }
    }

    public class GlobalConfigData
    {
        public GlobalConfigData()
        {
            // Field initializers run before this body, so oConfigData already holds a default
            // ConfigData here. When LoadConfig fails, helper.oData is still that same object and
            // the defaults survive.
            HelperConfigSerialize helper = new HelperConfigSerialize(oConfigData);
            helper.LoadConfig();
            oConfigData = helper.oData;
        }
        private static GlobalConfigData m_oInstance;
        /// <summary>
        /// The first access creates the instance and reads the settings file; later accesses return
        /// the same object without reading the file again.
        /// </summary>
        public static GlobalConfigData Instance
        {
            get
            {
                if (m_oInstance == null)
                    m_oInstance = new GlobalConfigData();
                return m_oInstance;
            }
        }

        /// <summary>
        /// The constructor replaces this with the deserialized object only when the file loads
        /// successfully.
        /// </summary>
        public ConfigData oConfigData = new ConfigData();

        
    }
}
