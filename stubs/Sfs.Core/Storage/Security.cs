// Stand-in of ATX's data encryption (AES with the application key) and of its save-time metadata helpers.
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Sfs.Core.Metadata;
using Sfs.Core.Security;
using Sfs.Core.Values;
using Sfs.Runtime.Raven;

namespace Sfs.Core.Security
{
    public interface ICipherKeyProvider
    {
        byte[] GetKey();
    }

    /// <summary>The application's fixed key: SHA-256 of a constant text (32 bytes, an AES-256 key).</summary>
    public sealed class ApplicationKeyProvider : ICipherKeyProvider
    {
        private const string Secret = "Sfs application data key";

        public byte[] GetKey()
        {
            using (var sha = SHA256.Create())
                return sha.ComputeHash(Encoding.UTF8.GetBytes(Secret));
        }
    }
}

namespace Sfs.Core.Storage
{
    /// <summary>AES-CBC with PKCS7 padding; encrypting puts a random 16-byte IV before the cipher text,
    /// decrypting reads it from there.</summary>
    public sealed class CipherOperation
    {
        private readonly ICipherKeyProvider _keys;
        private readonly bool _encrypt;

        public CipherOperation(ICipherKeyProvider keys, bool encrypt)
        {
            _keys = keys;
            _encrypt = encrypt;
        }

        public byte[] Execute(byte[] input)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = _keys.GetKey();
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                int ivLength = aes.BlockSize / 8;
                if (_encrypt)
                {
                    aes.GenerateIV();
                    using (ICryptoTransform encryptor = aes.CreateEncryptor())
                        return aes.IV.Concat(encryptor.TransformFinalBlock(input, 0, input.Length)).ToArray();
                }
                if (input.Length < ivLength)
                    throw new CryptographicException("The data is too short to hold an IV.");
                aes.IV = input.Take(ivLength).ToArray();
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                    return decryptor.TransformFinalBlock(input, ivLength, input.Length - ivLength);
            }
        }
    }

    public static class MetadataSynchronizer
    {
        /// <summary>Stamps LastSaved with now, as a date at OLE Automation date precision.</summary>
        public static void PrepareForSave(IMetadataItemProvider metadata)
        {
            metadata.MetadataValues[StandardMetadataTypes.LastSaved] = Variant.Create(DateTime.FromOADate(DateTime.Now.ToOADate()));
        }
    }
}

namespace Sfs.Core.Metadata
{
    public static class MetadataFileSupport
    {
        /// <summary>The metadata as a UTF-8 JSON object of key name to value.</summary>
        public static byte[] WriteMetadataToBuffer(IMetadata metadata)
        {
            var serializer = new JsonSerializer { ContractResolver = new DictionaryContractResolver() };
            return Encoding.UTF8.GetBytes(JToken.FromObject(metadata, serializer).ToString(Formatting.None));
        }
    }
}
