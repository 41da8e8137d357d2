// Stand-in for LogicNP CryptoLicensing's licence generator, written from the calls that
// LicService makes (src/LicService/default2.aspx.cs); it is not LogicNP's code or format.
// A licence code is base64 of its terms, a dot, then base64 of their RSA-SHA256 signature
// made with the active profile's private key from the settings file.
using System;
using System.Collections;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace LogicNP.CryptoLicensing.Generator
{
    public class PropertiesPlugin
    {
        internal string userData = String.Empty;

        public void SetUserData(string data)
        {
            userData = data;
        }
    }

    public class CryptoLicenseGenerator
    {
        private XmlDocument settings = new XmlDocument();
        private XmlElement profile;
        private BitArray features = new BitArray(16);
        private PropertiesPlugin userDataPlugin;

        public DateTime DateExpires { get; set; }
        public string UserData { get; private set; }
        public string[] LicenseCodes { get; private set; }
        public string[] SerialCodes { get; private set; }

        public static CryptoLicenseGenerator FromSettingsFile(string path)
        {
            CryptoLicenseGenerator gen = new CryptoLicenseGenerator();
            gen.settings.Load(path);
            return gen;
        }

        // Where a buyer of the real generator enters its own code: the stand-in has nothing to unlock.
        public void SetLicenseCode(string code)
        {
        }

        public void SetActiveProfile(string name)
        {
            profile = settings.SelectSingleNode("/settings/profile[@name='" + name + "']") as XmlElement;
            if (profile == null)
                throw new ArgumentException("No profile '" + name + "' in the settings file.");
        }

        public void SetFeaturesEx(BitArray bits)
        {
            features = bits;
        }

        public PropertiesPlugin GetUserDataPluginFromName(string name)
        {
            return name == "Data Fields" ? new PropertiesPlugin() : null;
        }

        public void SetUserDataPlugin(PropertiesPlugin plugin)
        {
            userDataPlugin = plugin;
        }

        public void Generate()
        {
            UserData = userDataPlugin == null ? String.Empty : userDataPlugin.userData;
            StringBuilder bits = new StringBuilder();
            foreach (bool bit in features)
                bits.Append(bit ? '1' : '0');
            byte[] terms = Encoding.UTF8.GetBytes("features=" + bits + "\nexpires=" + DateExpires.ToString("yyyy-MM-dd") + "\nuserdata=" + UserData);

            string code;
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(profile["RSAKeyValue"].OuterXml);
                code = Convert.ToBase64String(terms) + "." + Convert.ToBase64String(rsa.SignData(terms, "SHA256"));
            }
            string hex = BitConverter.ToString(SHA1.Create().ComputeHash(Encoding.ASCII.GetBytes(code)), 0, 10).Replace("-", "");
            LicenseCodes = new string[] { code };
            SerialCodes = new string[] { hex.Substring(0, 5) + "-" + hex.Substring(5, 5) + "-" + hex.Substring(10, 5) + "-" + hex.Substring(15, 5) };
        }
    }
}
