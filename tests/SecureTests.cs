/*
 * Round-trips files through Secure: EncryptData writes an encrypted copy, and DecryptData restores
 * it either to a given path or to a new file named by location, which Dispose deletes. Each case
 * covers text and raw bytes.
 */
using System.IO;
using core;
using Xunit;

namespace Tests
{
    public class SecureTests
    {
        const string Text = "S00600004844521B\r\nS1130000285F245F2212226A000424290008237C2A\r\n";
        /// <summary>
        /// Written and read with the byte APIs, so the comparison is byte for byte rather than
        /// through text decoding.
        /// </summary>
        static readonly byte[] Binary = { 0xEF, 0xBB, 0xBF, 0x00, 0xFF, 0x80, 0xC3, 0x28, 0x0D };

        [Fact]
        public void EncryptThenDecryptGivesTheSameText()
        {
            string plain = Path.GetTempFileName(), emot = Path.GetTempFileName(), back = Path.GetTempFileName();
            try
            {
                File.WriteAllText(plain, Text);
                Secure secure = new Secure();
                Assert.Equal(Secure.RESPONCE.OK, secure.EncryptData(plain, emot));
                Assert.NotEqual(Text, File.ReadAllText(emot));
                // With a target path the plain text goes to back, not to location.
                Assert.Equal(Secure.RESPONCE.OK, secure.DecryptData(emot, back));
                Assert.Equal(Text, File.ReadAllText(back));

                File.WriteAllBytes(plain, Binary);
                secure.EncryptData(plain, emot);
                secure.DecryptData(emot, back);
                Assert.Equal(Binary, File.ReadAllBytes(back));
            }
            finally
            {
                File.Delete(plain); File.Delete(emot); File.Delete(back);
            }
        }

        [Fact]
        public void DecryptToNewFileThenDisposeDeletesIt()
        {
            string plain = Path.GetTempFileName(), emot = Path.GetTempFileName();
            Secure secure = new Secure();
            try
            {
                File.WriteAllText(plain, Text);
                secure.EncryptData(plain, emot);
                Assert.Equal(Secure.RESPONCE.OK, secure.DecryptData(emot));
                Assert.Equal(Text, File.ReadAllText(secure.location));
                // Dispose deletes the decrypted file; the same Secure is then used again, and the
                // finally block calls Dispose a second time.
                secure.Dispose();
                Assert.False(File.Exists(secure.location));

                File.WriteAllBytes(plain, Binary);
                secure.EncryptData(plain, emot);
                secure.DecryptData(emot);
                Assert.Equal(Binary, File.ReadAllBytes(secure.location));
            }
            finally
            {
                secure.Dispose(); File.Delete(plain); File.Delete(emot);
            }
        }
    }
}
