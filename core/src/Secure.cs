/*
 * Encrypts a file with AES under the class's fixed key and decrypts it again, either to a chosen
 * path or to a temporary file. Encryption writes the ciphertext first and then appends the 16-byte
 * IV. Both decrypt helpers read the IV back from the last 16 bytes and decrypt everything before
 * it. The one-argument decrypt stores the generated file name in location, and Dispose deletes
 * whatever file location names.
 */
namespace core
{
    using System;
    using System.Collections.Concurrent;
    using System.IO;
    using System.Security.Cryptography;

    public class Secure : IDisposable
    {
        /// <summary>
        /// Set by the one-argument DecryptMyData to the temporary output file, and read by Dispose
        /// to remove it.
        /// </summary>
        string fileLocation;

        public string location
        {
            get { return fileLocation; }
            set { fileLocation = value; }
        }

        public enum RESPONCE
        {
            OK,
            ERROR
        }

        /// <summary>
        /// The same 32-byte key serves every instance for both directions, so only data encrypted
        /// by this class with this key decrypts here.
        /// </summary>
        static readonly byte[] encryptionKey =
            {
                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
            };

        public RESPONCE EncryptData(string sfile, string dfile)
        {
            RESPONCE result = RESPONCE.ERROR;

            // OK is set only once the helper returns; any exception it throws reaches the caller
            // instead of a returned value.
            EncryptMyData(sfile, dfile);
            result = RESPONCE.OK;

            return result;
        }

        public RESPONCE DecryptData(string file)
        {
            RESPONCE result = RESPONCE.ERROR;

            DecryptMyData(file);
            result = RESPONCE.OK;
            
            return result;
        }

        public RESPONCE DecryptData(string sfile, string dfile)
        {
            RESPONCE result = RESPONCE.ERROR;

            DecryptMyData(sfile, dfile);
            result = RESPONCE.OK;

            return result;
        }

        public void Dispose()
        {
            // Does nothing when location is unset or the file is already gone.
            if (File.Exists(location))
                File.Delete(location);
        }

        void EncryptMyData(string sourceFileName, string destFileName)
        {
            // Empty paths are rejected as well as null ones, before any stream is opened.
            if (sourceFileName == null || sourceFileName == "")
                throw new ArgumentNullException("fileNull");
            if (destFileName == null || destFileName == "")
                throw new ArgumentNullException("fileNull");

            using FileStream sourceFile = new FileStream(sourceFileName, FileMode.Open, FileAccess.Read);
            using FileStream destFile = new FileStream(destFileName, FileMode.Create, FileAccess.Write);

            // A new AesManaged creates its own random IV, and it uses CBC with PKCS7 padding by
            // default.
            using (AesManaged myAes = new AesManaged())
            {
                myAes.Key = encryptionKey;

                ICryptoTransform Encryptor = myAes.CreateEncryptor(myAes.Key, myAes.IV);
                CryptoStream cs = new CryptoStream(destFile, Encryptor, CryptoStreamMode.Write);

                // The whole source is buffered in memory, so memory use grows with file size.
                byte[] sourceBytes = new byte[sourceFile.Length];

                sourceFile.Read(sourceBytes, 0, sourceBytes.Length);
                cs.Write(sourceBytes, 0, sourceBytes.Length);
                // Padding rounds the output up to whole 16-byte blocks, so a 20-byte source
                // becomes 32 bytes of ciphertext.
                cs.FlushFinalBlock();

                while (!cs.HasFlushedFinalBlock) { }

                // The IV is written after the final block, so it sits at the end of the file; for
                // a 20-byte source the file is 32 + 16 = 48 bytes.
                destFile.Write(myAes.IV, 0, myAes.IV.Length);

                cs.Close();
                sourceFile.Close();
                destFile.Close();
            }
        }

        void DecryptMyData(string fileName)
        {
            using FileStream sourceFile = new FileStream(fileName, FileMode.Open, FileAccess.Read);

            using (AesManaged myAes = new AesManaged())
            {
                myAes.Key = encryptionKey;

                byte[] ivBytes = new byte[16];

                // For the 48-byte example, reading starts at 32 to get the IV; a file under 16
                // bytes gives a negative position, which FileStream rejects.
                sourceFile.Position = sourceFile.Length - 16;
                sourceFile.Read(ivBytes, 0, 16);
                myAes.IV = ivBytes;
                sourceFile.Position = 0;
                ICryptoTransform Decryptor = myAes.CreateDecryptor(myAes.Key, myAes.IV);
                // Only the first Length - 16 bytes are ciphertext: 32 in the example.
                byte[] sourceBytes = new byte[(sourceFile.Length - 16)]; // Exclude the IV from our file being decrypted 
                sourceFile.Read(sourceBytes, 0, sourceBytes.Length);
                sourceFile.Close();
                MemoryStream ms = new MemoryStream(sourceBytes, 0, sourceBytes.Length);
                using CryptoStream cs = new CryptoStream(ms, Decryptor, CryptoStreamMode.Read);

                Random rg = new Random();
                // The name has no directory, so the file is created in the current working
                // directory, and File.Create overwrites any file that already has the name.
                string randomName = Convert.ToString(rg.Next());

                randomName += ".dat";
                using FileStream destFile = File.Create(randomName);

                cs.CopyTo(destFile);
                destFile.Flush();
                destFile.Close();

                // Recorded so that Dispose can delete this temporary output later.
                location = randomName;
            }
        }

        /// <summary>
        /// Same layout as the one-argument version, but the plaintext goes to dfileName and
        /// location is left untouched.
        /// </summary>
        void DecryptMyData(string sfileName, string dfileName)
        {
            using FileStream sourceFile = new FileStream(sfileName, FileMode.Open, FileAccess.Read);

            using (AesManaged myAes = new AesManaged())
            {
                myAes.Key = encryptionKey;

                byte[] ivBytes = new byte[16];

                sourceFile.Position = sourceFile.Length - 16;
                sourceFile.Read(ivBytes, 0, 16);
                myAes.IV = ivBytes;
                sourceFile.Position = 0;
                ICryptoTransform Decryptor = myAes.CreateDecryptor(myAes.Key, myAes.IV);
                byte[] sourceBytes = new byte[(sourceFile.Length - 16)]; // Exclude the IV from our file being decrypted 
                sourceFile.Read(sourceBytes, 0, sourceBytes.Length);
                sourceFile.Close();
                MemoryStream ms = new MemoryStream(sourceBytes, 0, sourceBytes.Length);
                using CryptoStream cs = new CryptoStream(ms, Decryptor, CryptoStreamMode.Read);
                
                using FileStream destFile = File.Create(dfileName);

                cs.CopyTo(destFile);
                destFile.Flush();
                destFile.Close();
            }
        }
    }
}
