/*
 * A command-line tool that AES-encrypts or AES-decrypts one string with a key given on the command
 * line. Main checks the arguments and stores the data, key and an IV taken from the key in static
 * fields, then calls AESEncrypt or AESDecrypt and prints the result. Both AES methods read the key
 * and IV from those fields, so Main must set them before either runs. Bad arguments end the
 * process with an exit code from the error enum.
 */
using System;
using System.Linq;

using System.Security.Cryptography;
using System.IO;

namespace CmdSvrEnrDec
{
    /// <summary>
    /// Values are passed to Environment.Exit as process exit codes; only INVALID_PARAMETER and
    /// UNKNOWN are used in this file.
    /// </summary>
    enum _AIOINTEGRITY_ERROR
    {
        AIOINTEGRITY_ERROR_SUCCESS                   = 0,       // success
        AIOINTEGRITY_ERROR_VERIFY_FILE               = 1,       // AIOIntegrity verify file integrity fail
        AIOINTEGRITY_ERROR_UNKNOWN                   = 2,       // unknown error
        AIOINTEGRITY_ERROR_INVALID_PARAMETER         = 3,       // Invalid para
        AIOINTEGRITY_ERROR_INVALID_FOLDER            = 4,       // invalid folder
        AIOINTEGRITY_ERROR_NOTEXIST_FILE             = 5,       // no such file
        AIOINTEGRITY_ERROR_CREATE_FILE               = 6,       // fail to create file
    }

    class Program
    {
        /// <summary>
        /// Lower-cased, trimmed mode from the second argument, compared against "encrypt" and
        /// "decrypt".
        /// </summary>
        private static string m_strExeType = "";
        private static string m_strCurrentDir = System.IO.Directory.GetCurrentDirectory();

        //CmdSvr Data
        private static string m_strDefaultData = "";
        /// <summary>
        /// Key text from the fourth argument; its UTF-8 bytes become the AES key.
        /// </summary>
        private static string m_strDefaultKey = "";
        /// <summary>
        /// Derived from the key in Main; its UTF-8 bytes must be exactly 16 to match the 128-bit
        /// block size.
        /// </summary>
        private static string m_strDefaultIv = "";

        /// <summary>
        /// KeyType only sets the starting KeySize; assigning Key afterwards resets the size to the
        /// key's byte length, so a 16-, 24- or 32-byte key works and any other length throws. Any
        /// exception makes the method return an empty string.
        /// </summary>
        public static string AESEncrypt(int KeyType, string input)
        {
            try
            {
                RijndaelManaged aesProvider = new RijndaelManaged();
                if (KeyType == 128)
                {
                    aesProvider.KeySize = 128;
                }
                else
                {
                    aesProvider.KeySize = 256;
                }
                aesProvider.BlockSize = 128;
                aesProvider.Mode = CipherMode.CBC;
                aesProvider.Padding = PaddingMode.PKCS7;

                ////default key & iv
                aesProvider.Key = System.Text.Encoding.UTF8.GetBytes(m_strDefaultKey);
                aesProvider.IV = System.Text.Encoding.UTF8.GetBytes(m_strDefaultIv);

                ICryptoTransform encryptor = aesProvider.CreateEncryptor(aesProvider.Key, aesProvider.IV);
                byte[] aesData = null;
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    // The CryptoStream must be disposed before ToArray so that the final padded
                    // block is written. For example, 5 input bytes become one 16-byte block, which
                    // is 24 Base64 characters.
                    using (CryptoStream cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                    {
                        byte[] toEncryptBytes = System.Text.Encoding.UTF8.GetBytes(input);
                        cryptoStream.Write(toEncryptBytes, 0, toEncryptBytes.Length);
                    }

                    aesData = memoryStream.ToArray();
                }
                return Convert.ToBase64String(aesData);
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
        /// <summary>
        /// Mirrors AESEncrypt. Bad Base64, a wrong key or bad padding all return an empty string,
        /// the same result as a failed encryption.
        /// </summary>
        public static string AESDecrypt(int KeyType, string input)
        {
            try
            {
                RijndaelManaged aesProvider = new RijndaelManaged();
                if (KeyType == 128)
                {
                    aesProvider.KeySize = 128;
                }
                else
                {
                    aesProvider.KeySize = 256;
                }
                aesProvider.BlockSize = 128;
                aesProvider.Mode = CipherMode.CBC;
                aesProvider.Padding = PaddingMode.PKCS7;

                ////default key & iv
                aesProvider.Key = System.Text.Encoding.UTF8.GetBytes(m_strDefaultKey);
                aesProvider.IV = System.Text.Encoding.UTF8.GetBytes(m_strDefaultIv);

                ICryptoTransform decryptor = aesProvider.CreateDecryptor();
                byte[] aesData = null;
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    using (CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Write))
                    {
                        var toDecryptBytes = Convert.FromBase64String(input);
                        cryptoStream.Write(toDecryptBytes, 0, toDecryptBytes.Length);
                    }

                    aesData = memoryStream.ToArray();
                }
                return System.Text.Encoding.UTF8.GetString(aesData);
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Arguments in order: "-cmdsvr", the mode, the data, then the key.
        /// </summary>
        static void Main(string[] args)
        {
            // -cmdsvr <encrypt|decrypt> <data> <key>
            try
            {
                // With fewer than four arguments, the process exits with INVALID_PARAMETER before
                // any indexing.
                if (args.Count() < 4)
                {
                    System.Environment.Exit((int)_AIOINTEGRITY_ERROR.AIOINTEGRITY_ERROR_INVALID_PARAMETER);
                }
                // The switch is matched without regard to case or surrounding spaces.
                string strArg0 = args[0].ToLower();
                strArg0 = strArg0.Trim();

                if (strArg0 != "-cmdsvr")
                {
                    System.Environment.Exit((int)_AIOINTEGRITY_ERROR.AIOINTEGRITY_ERROR_INVALID_PARAMETER);
                }
                m_strExeType = args[1];
                m_strExeType = m_strExeType.ToLower();
                m_strExeType = m_strExeType.Trim();

                m_strDefaultData = args[2];
                m_strDefaultData = m_strDefaultData.Trim();

                m_strDefaultKey = args[3];
                m_strDefaultKey = m_strDefaultKey.Trim();

                // Data or key that is empty after trimming is rejected.
                if (m_strDefaultData == "" || m_strDefaultKey == "")
                {
                    System.Environment.Exit((int)_AIOINTEGRITY_ERROR.AIOINTEGRITY_ERROR_INVALID_PARAMETER);
                }

                // The IV is the first 16 characters of the key, or the whole key if it is shorter.
                // For example, the key "0123456789abcdef0123456789abcdef" gives a 256-bit key and
                // the IV "0123456789abcdef". A key under 16 ASCII characters gives an IV the
                // provider rejects, so the output is empty.
                m_strDefaultIv = m_strDefaultKey.Substring(0, Math.Min(16, m_strDefaultKey.Length));
                m_strDefaultIv.Trim();

                if (m_strExeType == "encrypt")
                {
                    // Prints the Base64 ciphertext, or an empty line if encryption failed.
                    Console.WriteLine(AESEncrypt(256, m_strDefaultData));
                }
                else if (m_strExeType == "decrypt")
                {
                    Console.WriteLine(AESDecrypt(256, m_strDefaultData));
                }
                else
                {
                    // Any mode other than encrypt or decrypt ends the process with
                    // INVALID_PARAMETER.
                    System.Environment.Exit((int)_AIOINTEGRITY_ERROR.AIOINTEGRITY_ERROR_INVALID_PARAMETER);
                }
            }
            finally
            {
                System.Environment.Exit((int)_AIOINTEGRITY_ERROR.AIOINTEGRITY_ERROR_UNKNOWN);
            }
        }
    }
}
