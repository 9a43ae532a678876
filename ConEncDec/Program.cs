/*
 * Command-line tool that stores or reads a gateway IP and port in a Config.ini file, encrypting
 * each value with AES before writing it and decrypting it after reading it. Main checks four
 * arguments and picks which Config.ini to use: the one beside the executable or a copy under the
 * user's VirtualStore folder. It then either encrypts and writes both values ("set") or reads and
 * decrypts them ("get"), printing "ip:port". AESEncrypt and AESDecrypt share the static key and
 * IV, so a value written by one is read back by the other. The outcome reaches the caller as a
 * process exit code from _AIOINTEGRITY_ERROR.
 */
using System;
using System.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace ConEncDec
{
    #region 사용자 리턴 상수값 정의 Error Return
    /// <summary>
    /// Exit codes passed to Environment.Exit; members take implicit values from 0 (success) to 6
    /// (encryption/decryption failure), so inserting or reordering a member changes every later
    /// code.
    /// </summary>
    enum _AIOINTEGRITY_ERROR
    {
        // 인터페이스 처리 정상 수행함.
        AIOINTEGRITY_ERROR_SUCCESS = 0,

        // 실행파일 변조 Verify Check 실패함.
        AIOINTEGRITY_ERROR_VERIFY_FILE,

        // 오류 발생함.
        AIOINTEGRITY_ERROR_UNKNOWN,

        // 잘못된 인자값 또는 문자열을 입력한 경우 발생함.
        AIOINTEGRITY_ERROR_INVALID_PARAMETER,

        // 잘못된 경로인 경우 발생함.
        AIOINTEGRITY_ERROR_INVALID_FOLDER,

        // 설정 파일이 파일시스템에 존재하지 않는경우 발생함.
        AIOINTEGRITY_ERROR_NOTEXIST_FILE,

        // 암호화/복호화 처리에 실패한 경우 발생함.
        AIOINTEGRITY_ERROR_ENCDEC,
    };

    #endregion

    /// <summary>
    /// Holds only static state; Main fills the fields from its arguments before the INI calls and
    /// the encrypt/decrypt helpers use them.
    /// </summary>
    class Program
    {
        #region 설정파일 처리 및 전역변수 설정

        /// <summary>
        /// Win32 INI writer; it adds the section and key when absent and replaces the value
        /// otherwise.
        /// </summary>
        [DllImport("kernel32")]
        private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);

        /// <summary>
        /// Win32 INI reader; it copies at most size-1 characters into retVal and returns the
        /// default when the key or file is missing.
        /// </summary>
        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

        private static string m_strExeType = "";
        /// <summary>
        /// Directory of the running executable, resolved once when the type initializes; both
        /// Config.ini locations are built from it.
        /// </summary>
        private static string m_strCurrentDir = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
        private static string m_strDefaultIP = "";
        private static string m_strDefaultPort = "";

        /// <summary>
        /// Per-user mirror of the executable's folder under LocalApplicationData\VirtualStore, set
        /// by Main.
        /// </summary>
        private static string m_strVirtualStorePath = "";
        #endregion

        #region 암호화 알고리즘

        // 암호화/복호화에 사용할 키 256비트 (32 바이트)
        public static readonly string key = "REPLACE_WITH_32_BYTE_SECRET_KEY!";

        // 암호화/복호화에 사용할 초기화 벡터 128비트 (16 바이트)
        public static readonly string iv = "REPLACE_16B_IV!!";

        // AES 암호화
        public static string AESEncrypt(int KeyType, string input)
        {
            // Any exception, such as a key or IV of an invalid byte length, is caught and yields
            // an empty string, which Main treats as an encryption failure.
            try
            {
                var aes = new RijndaelManaged();
                // KeyType 128 selects a 128-bit key size; any other value selects 256.
                if (KeyType == 128)
                {
                    aes.KeySize = 128;
                }
                else
                {
                    aes.KeySize = 256;
                }

                // AES 핵심 블록 크기 128비트 (16 바이트)
                aes.BlockSize = 128;

                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                // Key and IV are the UTF-8 bytes of the static strings, so their byte lengths must
                // be valid AES sizes: 16, 24 or 32 bytes for the key and 16 for the IV.
                aes.Key = Encoding.UTF8.GetBytes(key);
                aes.IV = Encoding.UTF8.GetBytes(iv);

                var encrypt = aes.CreateEncryptor(aes.Key, aes.IV);

                byte[] xBuff = null;

                using (var ms = new MemoryStream())
                {
                    // Disposing the CryptoStream at the end of this block flushes the final padded
                    // block into ms, so ms is read only after it closes.
                    using (var cs = new CryptoStream(ms, encrypt, CryptoStreamMode.Write))
                    {
                        byte[] inputBytes = Encoding.UTF8.GetBytes(input);
                        cs.Write(inputBytes, 0, inputBytes.Length);
                    }

                    xBuff = ms.ToArray();
                }

                // Example: a 12-byte input pads to one 16-byte block and gives 24 Base64
                // characters; a 16-byte input pads to 32 bytes and gives 44 characters.
                return Convert.ToBase64String(xBuff);
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
        // AES 복호화
        public static string AESDecrypt(int KeyType, string input)
        {
            // Returns empty on any failure, including input that is not valid Base64 or whose
            // padding does not check out under this key and IV.
            try
            {
                var aes = new RijndaelManaged();
                if (KeyType == 128)
                {
                    aes.KeySize = 128;
                }
                else
                {
                    aes.KeySize = 256;
                }

                // AES 핵심 블록 크기 128비트 (16 바이트)
                aes.BlockSize = 128;

                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.Key = Encoding.UTF8.GetBytes(key);
                aes.IV = Encoding.UTF8.GetBytes(iv);

                var decrypt = aes.CreateDecryptor();

                byte[] xBuff = null;

                using (var ms = new MemoryStream())
                {
                    // The ciphertext is also written through the CryptoStream, and disposing it
                    // removes the PKCS7 padding before ms.ToArray runs.
                    using (var cs = new CryptoStream(ms, decrypt, CryptoStreamMode.Write))
                    {
                        byte[] inputBytes = Convert.FromBase64String(input);
                        cs.Write(inputBytes, 0, inputBytes.Length);
                    }

                    xBuff = ms.ToArray();
                }

                return Encoding.UTF8.GetString(xBuff);
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
        #endregion

        static void Main(string[] args)
        {
            try
            {

                // Argument order is "gateway", mode, IP, port, and extra arguments are ignored;
                // "get" still needs non-empty IP and port arguments even though the values read
                // from the file replace them.
                if (args.Count() < 4)
                {                  
                    Environment.Exit((int)_AIOINTEGRITY_ERROR.AIOINTEGRITY_ERROR_INVALID_PARAMETER);
                    return;
                }
                string strLowArgs0 = args[0].ToLower();
                strLowArgs0 = strLowArgs0.Trim();
                if (strLowArgs0 != "gateway")
                {                   
                    Environment.Exit((int)_AIOINTEGRITY_ERROR.AIOINTEGRITY_ERROR_INVALID_PARAMETER);
                    return;
                }
                // Mode is lower-cased and trimmed, so "SET" and " get " are accepted.
                m_strExeType = args[1];
                m_strExeType = m_strExeType.ToLower();
                m_strExeType = m_strExeType.Trim();


                m_strDefaultIP = args[2];
                m_strDefaultIP = m_strDefaultIP.Trim();
                m_strDefaultPort = args[3];
                m_strDefaultPort = m_strDefaultPort.ToLower();
                m_strDefaultPort = m_strDefaultPort.Trim();

                if (m_strDefaultIP == "" || m_strDefaultPort == "")
                {
                    Environment.Exit((int)_AIOINTEGRITY_ERROR.AIOINTEGRITY_ERROR_INVALID_PARAMETER);
                    return;
                }

                // RUNCURRENTPATH=true (any case) in the Config.ini beside the executable makes
                // that file the only target.
                string strFilePath = m_strCurrentDir + "\\Config.ini";
                bool isConfigRunCurrentWindows = false;
                if (File.Exists(strFilePath) == true)
                {
                    StringBuilder temp = new StringBuilder(255);
                    GetPrivateProfileString("OPTION", "RUNCURRENTPATH", "", temp, 255, strFilePath);

                    if (temp.ToString().ToLower() == "true")
                        isConfigRunCurrentWindows = true;

                    temp.Clear();
                }

                // Substring(3) drops the drive root, e.g. "C:\Program Files\App" becomes
                // "...\VirtualStore\Program Files\App".
                m_strVirtualStorePath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\VirtualStore\\"
                                        + (m_strCurrentDir.Substring(3));


                // Lookup order is the VirtualStore copy, then the file beside the executable, then
                // exit with NOTEXIST_FILE; strFilePath keeps the file found.
                if (!isConfigRunCurrentWindows)
                {
                    strFilePath = m_strVirtualStorePath + "\\Config.ini";
                    if (File.Exists(strFilePath) == false)
                    {
                        strFilePath = m_strCurrentDir + "\\Config.ini";
                        if (File.Exists(strFilePath) == false)
                        {
                            Environment.Exit((int)_AIOINTEGRITY_ERROR.AIOINTEGRITY_ERROR_NOTEXIST_FILE);
                            return;
                        }
                        else
                        {
                            // In "set" mode the local file is copied into VirtualStore, creating
                            // the folder first, while strFilePath still points at the local file,
                            // so the writes below update both.
                            if (m_strExeType == "set")
                            {
                                DirectoryInfo di = new DirectoryInfo(m_strVirtualStorePath);
                                if (di.Exists == false)
                                {
                                    di.Create();
                                }
                                File.Copy(strFilePath, (m_strVirtualStorePath + "\\Config.ini"));
                            }
                        }
                    }
                }

                // Each value goes to strFilePath and, unless RUNCURRENTPATH is set, to the
                // VirtualStore copy as well; when strFilePath already is that copy it is written
                // twice.
                if (m_strExeType == "set")
                {
                    string retResult = "";
                    string retConvert = AESEncrypt(256, m_strDefaultIP);
                    if (retConvert != "")
                    {
                        WritePrivateProfileString("GATEWAY", "IP", retConvert, strFilePath);
                        if (!isConfigRunCurrentWindows)
                        {
                            WritePrivateProfileString("GATEWAY", "IP", retConvert, (m_strVirtualStorePath + "\\Config.ini"));
                        }
                        retResult = m_strDefaultIP;
                    }

                    // The port is written even if its encryption returned empty, and the exit code
                    // depends only on this port result.
                    retConvert = AESEncrypt(256, m_strDefaultPort);
                    WritePrivateProfileString("GATEWAY", "PORT", retConvert, strFilePath);
                    if (!isConfigRunCurrentWindows)
                    {
                        WritePrivateProfileString("GATEWAY", "PORT", retConvert, (m_strVirtualStorePath + "\\Config.ini"));
                    }

                    if (retConvert != "")
                    {
                        retResult += ":" + m_strDefaultPort;
                        Console.WriteLine(retResult);
                        Environment.Exit((int)_AIOINTEGRITY_ERROR.AIOINTEGRITY_ERROR_SUCCESS);
                        return;
                    }
                    Environment.Exit((int)_AIOINTEGRITY_ERROR.AIOINTEGRITY_ERROR_ENCDEC);
                    return;
                }
                else if (m_strExeType == "get")
                {
                    // Reads from the file chosen above; the 255-character buffer bounds each
                    // stored Base64 value.
                    StringBuilder temp = new StringBuilder(255);
                    GetPrivateProfileString("GATEWAY", "IP", "", temp, 255, strFilePath);
                    m_strDefaultIP = temp.ToString();
                    string retConvert = AESDecrypt(256, m_strDefaultIP);

                    temp.Clear();

                    GetPrivateProfileString("GATEWAY", "PORT", "", temp, 255, strFilePath);
                    m_strDefaultPort = temp.ToString();
                    string retPort = AESDecrypt(256, m_strDefaultPort);

                    // A missing key reads as "", which fails decryption and leads to ENCDEC.
                    if (retConvert != "" && retPort != "")
                    {
                        Console.WriteLine(retConvert + ":" + retPort);
                        Environment.Exit((int)_AIOINTEGRITY_ERROR.AIOINTEGRITY_ERROR_SUCCESS);
                        return;
                    }
                    Environment.Exit((int)_AIOINTEGRITY_ERROR.AIOINTEGRITY_ERROR_ENCDEC);
                    return;
                }
                else
                {
                    Environment.Exit((int)_AIOINTEGRITY_ERROR.AIOINTEGRITY_ERROR_INVALID_PARAMETER);
                    return;
                }

            }
            finally
            {
                // An Environment.Exit call inside the try ends the process without running this
                // block, so UNKNOWN is reported only when an exception escapes, such as an I/O
                // error from the copy or the folder creation.
                Environment.Exit((int)_AIOINTEGRITY_ERROR.AIOINTEGRITY_ERROR_UNKNOWN);
            }
        }
    }
}
