using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace DuplicatePhotoRemover
{
    /// <summary>
    /// The licence check. A registration code is the seller's RSA signature of this machine's
    /// serial number, written in hex. Only the public key is here, so the program can check a code
    /// but cannot make one. The typed code and the count of files deleted while unregistered are
    /// kept in registration.txt beside options.xml.
    /// </summary>
    public static class Copyright
    {
        private static String fileName = "registration.txt";

        private const String publicKey = "<RSAKeyValue><Modulus>64Y05q9gn/cVKvr5VGI73CNcIoEbzrkBLJbwM8fU7Y0i9tjni3IOLqTU9O/3/y1Q0/mSCs2KGsCvccw2vrw8jMRB9RnY6u73hE60+ABf8U3n6N4S6AyZfjH4Mk2lgn5v7V9uqJxs0rhyokeTaDM0HfzIwp/Nuwh3kUJBf1rni6M=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        private static String code = "";

        /// <summary>
        /// Files deleted while unregistered, over every run.
        /// </summary>
        public static UInt32 val;

        public static bool isRegistered { get { return Globals.options.isRegistered; } }

        /// <summary>
        /// Four groups of four hex digits taken from a hash of the machine's name.
        /// </summary>
        public static string GetSerialNumber()
        {
            using (var sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName));
                return String.Join("-", Enumerable.Range(0, 4).Select(i => BitConverter.ToString(hash, i * 2, 2).Replace("-", "")));
            }
        }

        public static bool CheckRegisterCode(string regCode)
        {
            // An empty code, one that is not hex or one of the wrong length is refused.
            try
            {
                byte[] signature = Enumerable.Range(0, regCode.Length / 2).Select(i => Convert.ToByte(regCode.Substring(i * 2, 2), 16)).ToArray();
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(publicKey);
                    return rsa.VerifyData(Encoding.UTF8.GetBytes(GetSerialNumber()), signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the stored code and delete count, and returns the code, or "" when none is stored.
        /// </summary>
        public static string Load()
        {
            code = "";
            val = 0;
            try
            {
                string[] lines = File.ReadAllLines(fileName);
                code = lines[0];
                val = UInt32.Parse(lines[1]);
            }
            catch
            {
            }
            return code;
        }

        public static void Save(string regCode)
        {
            code = regCode;
            SaveVal();
        }

        public static void SaveVal()
        {
            // Like Options.Save, a failed write is ignored.
            try
            {
                File.WriteAllLines(fileName, new[] { code, val.ToString() });
            }
            catch
            {
            }
        }
    }
}
