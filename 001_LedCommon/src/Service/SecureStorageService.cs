/*
 * Keeps per-key secrets in the platform secure storage through Xamarin.Essentials and derives a
 * 64-byte random key from it. CreateOrGetStorageKey first reads the key. If a value is found, it
 * parses the comma-separated byte text back into bytes. Otherwise it generates new random bytes,
 * saves them in that text form and reports them as newly created. Read errors come back as null
 * and save errors are ignored, so the caller sees only the result object.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace Led.Common.Service
{
    static class SecureStorageService
    {
        private const string AppName = "GalbenixLed";
        private const string AccountName = "Led";

        static async Task Save(string key, string secureInfo)
        {
            // Blank values are never written, so stored text is never empty.
            if (!string.IsNullOrWhiteSpace(secureInfo))
            {
                try
                {
                    await SecureStorage.SetAsync(key, secureInfo);
                }
                catch (Exception e)
                {
                }
            }
        }
        
        static async Task<string> Get(string key)
        {
          try
          {
              // Returns null both when nothing is stored under the key and when the read throws.
              return await SecureStorage.GetAsync(key);
          }
          catch (Exception e)
          {
              return null;
          }
        }

        static byte[] GenerateRealmKey()
        {
            var b = new byte[64];                       // Must be of length 64
            using (var r = RandomNumberGenerator.Create())
            {
                // The bytes come from the cryptographic random number generator.
                r.GetBytes(b);
            }
            return b;
        }

        static string FromByteArray(this byte[] byteArray)
        {
            // Writes each byte as a decimal number; for example {1, 200, 3} becomes "1,200,3".
            return string.Join(",",byteArray);
        }
        
        static byte[] FromString(this string byteArrayString)
        {
            // Reverses FromByteArray: "1,200,3" gives {1, 200, 3}. An item above 255 or one that
            // is not numeric makes Convert.ToByte throw.
            return byteArrayString.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries).Select(x => Convert.ToByte(x)).ToArray();
        }

        public static async Task<StorageKeyResult> CreateOrGetStorageKey(string key)
        {
            var bites = await Get(key);

            // A null here means either no stored key or a failed read; both lead to a newly
            // generated key.
            if (bites != null)
            {
                var resultBites = bites.FromString();
                
              return new StorageKeyResult()
              {
                  ExistsBefore = true,
                  RealmCode = resultBites
              };
            }

            var realmCode = GenerateRealmKey();

            bites = realmCode.FromByteArray();
            
            // The save is awaited, so the new key is written before it is returned and used; a
            // write failure still goes unnoticed, as Save swallows it.
            await Save(key, bites);
            

            return new StorageKeyResult()
            {
                ExistsBefore = false,
                RealmCode = realmCode
            };
        }
    }

    /// <summary>
    /// ExistsBefore is true only when RealmCode was read from storage, not just generated.
    /// </summary>
    class StorageKeyResult
    {
        public bool ExistsBefore { get; set; }
        public byte[] RealmCode { get; set; }

    }
}
