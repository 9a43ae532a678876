/*
 * xUnit tests that drive two console tools, configed.exe and CmdSvrEnrDec.exe, through
 * TestFolder.Run and check their output, exit codes and the Config.ini files they leave. The
 * configed tests set a gateway, read it back and check where and in what form it is stored: beside
 * the program and in the VirtualStore copy under the XDG data folder. The CmdSvrEnrDec tests
 * compare its output with AES-CBC computed in the test.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace JobsTests
{
    public class ConfigedTests
    {
        /// <summary>
        /// Returns the text after "key=" on the first line starting with it, or null if there is
        /// none; sections are ignored, so the first match in any section wins.
        /// </summary>
        static string Gateway(string ini, string key)
        {
            foreach (string line in File.ReadAllLines(ini))
                if (line.StartsWith(key + "="))
                    return line.Substring(key.Length + 1);
            return null;
        }

        [Fact]
        public void SetWritesEncryptedGatewayBesideItAndInVirtualStore()
        {
            using (var folder = new TestFolder())
            {
                // Output is trimmed by Run, so set prints exactly "ip:port" and exits with 0.
                Assert.Equal((0, "127.0.0.1:8080"), folder.Run("configed.exe", "gateway", "set", "127.0.0.1", "8080"));

                string ini = Path.Combine(folder.Bin, "Config.ini");
                // The VirtualStore copy mirrors Bin with its first three characters removed, under
                // the xdg folder that TestFolder passes as XDG_DATA_HOME.
                string store = Path.Combine(folder.Dir, "xdg", "VirtualStore", folder.Bin.Substring(3), "Config.ini");
                Assert.NotEqual("127.0.0.1", Gateway(ini, "IP"));
                Assert.NotEqual("8080", Gateway(ini, "PORT"));
                // Throws, and so fails the test, if the stored IP is not Base64 text.
                Convert.FromBase64String(Gateway(ini, "IP"));
                Assert.Equal(Gateway(ini, "IP"), Gateway(store, "IP"));
                Assert.Equal(Gateway(ini, "PORT"), Gateway(store, "PORT"));
                Assert.Equal("false", Gateway(store, "SSL"));
            }
        }

        [Fact]
        public void SetWithRunCurrentPathLeavesVirtualStoreAlone()
        {
            using (var folder = new TestFolder())
            {
                // With RUNCURRENTPATH=true set beforehand, set must write only beside the program,
                // so the VirtualStore folder is never created.
                File.WriteAllText(Path.Combine(folder.Bin, "Config.ini"), "[OPTION]\r\nRUNCURRENTPATH=true\r\n");
                Assert.Equal((0, "10.0.0.1:81"), folder.Run("configed.exe", "gateway", "set", "10.0.0.1", "81"));
                Assert.False(Directory.Exists(Path.Combine(folder.Dir, "xdg", "VirtualStore")));
                // The "-" arguments fill the argument count that get needs; the value still comes
                // back from the file beside the program.
                Assert.Equal((0, "10.0.0.1:81"), folder.Run("configed.exe", "gateway", "get", "-", "-"));
            }
        }

        [Fact]
        public void GetReturnsWhatSetStored()
        {
            using (var folder = new TestFolder())
            {
                folder.Run("configed.exe", "gateway", "set", "192.0.2.7", "9443");
                Assert.Equal((0, "192.0.2.7:9443"), folder.Run("configed.exe", "gateway", "get", "-", "-"));

                // an IP that does not decrypt is an ENCDEC error, not ":port"
                string store = Path.Combine(folder.Dir, "xdg", "VirtualStore", folder.Bin.Substring(3), "Config.ini");
                // Replaces the encrypted IP with plain text, which cannot be decrypted, so get
                // exits with 6 and prints nothing.
                File.WriteAllText(store, File.ReadAllText(store).Replace(Gateway(store, "IP"), "192.0.2.7"));
                Assert.Equal((6, ""), folder.Run("configed.exe", "gateway", "get", "-", "-"));
            }
        }

        [Fact]
        public void BadArgumentsExit3AndMissingConfigExits5()
        {
            using (var folder = new TestFolder())
            {
                // Exit code 3 covers a missing argument, an unknown first word and an unknown
                // verb; a missing Config.ini gives 5.
                Assert.Equal(3, folder.Run("configed.exe", "gateway", "set", "127.0.0.1").Code);
                Assert.Equal(3, folder.Run("configed.exe", "server", "set", "127.0.0.1", "80").Code);
                Assert.Equal(3, folder.Run("configed.exe", "gateway", "foo", "a", "b").Code);
                File.Delete(Path.Combine(folder.Bin, "Config.ini"));
                Assert.Equal(5, folder.Run("configed.exe", "gateway", "get", "-", "-").Code);
            }
        }
    }

    public class CmdSvrEnrDecTests
    {
        /// <summary>
        /// 32 characters, so its UTF-8 bytes form a 32-byte AES key.
        /// </summary>
        const string Key = "0123456789abcdef0123456789abcdef";

        [Fact]
        public void EncryptIsAesCbcWithKeyAndItsFirst16CharactersAndDecryptTurnsItBack()
        {
            using (var folder = new TestFolder())
            using (Aes aes = Aes.Create())
            {
                aes.Key = Encoding.UTF8.GetBytes(Key);
                // Reference ciphertext: the whole Key as the key and its first 16 characters as
                // the IV, with the default PKCS7 padding; the non-ASCII text checks UTF-8 handling
                // both ways.
                byte[] expected = aes.EncryptCbc(Encoding.UTF8.GetBytes("hello 세계"), Encoding.UTF8.GetBytes(Key.Substring(0, 16)));

                string encrypted = folder.Run("CmdSvrEnrDec.exe", "-cmdsvr", "encrypt", "hello 세계", Key).Out;
                Assert.Equal(Convert.ToBase64String(expected), encrypted);
                Assert.Equal("hello 세계", folder.Run("CmdSvrEnrDec.exe", "-cmdsvr", "decrypt", encrypted, Key).Out);
            }
        }

        [Fact]
        public void WrongKeyLengthPrintsEmptyLineAndWrongArgumentsExit3()
        {
            using (var folder = new TestFolder())
            {
                // A 20-character key is not a valid AES key length; the tool prints an empty line,
                // and only the output is checked here.
                Assert.Equal("", folder.Run("CmdSvrEnrDec.exe", "-cmdsvr", "encrypt", "hello", "0123456789abcdef0123").Out);
                Assert.Equal(3, folder.Run("CmdSvrEnrDec.exe", "-cmdsvr", "encrypt", "hello").Code);
                Assert.Equal(3, folder.Run("CmdSvrEnrDec.exe", "-other", "encrypt", "hello", Key).Code);
                Assert.Equal(3, folder.Run("CmdSvrEnrDec.exe", "-cmdsvr", "sign", "hello", Key).Code);
            }
        }
    }
}
