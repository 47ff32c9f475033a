using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using Rebex.Security.Cryptography;

namespace Rebex.Net.Servers.Core
{
    /// <summary>
    /// Keeps Diffie-Hellman parameters reserve.
    /// </summary>
    public class DiffieHellmanParametersCache
    {
        int minKeySize;
        int maxKeySize;

        Dictionary<int, List<DiffieHellmanParameters>> keyLists;
        int[] supportedKeySizes;
        int keySelItr;

        /// <summary>
        /// Initializes a new instance of the <see cref="DiffieHellmanParametersCache"/> class.
        /// </summary>
        public DiffieHellmanParametersCache()
        {
            // Defaults span every multiple of 512 from 512 to 4096, eight sizes in all.
            minKeySize = 512;
            maxKeySize = 4096;

            keyLists = new Dictionary<int, List<DiffieHellmanParameters>>();
            initSupportedKeySizes();
        }

        /// <summary>
        /// Sets the DH key size range: minimum to maximum.
        /// </summary>
        /// <param name="minKeySize">Minimum allowed key size. Minimum is 512.</param>
        /// <param name="maxKeySize">Maximum allowed key size. Maximum is 4096</param>
        /// <exception cref="InvalidOperationException">Invalid key size.</exception>
        public void SetDiffieHellmanKeySizeRange(int minKeySize, int maxKeySize)
        {
            // Only the bounds are checked here, not multiples of 512, so a range of 600 to 1100
            // leaves 1024 as the single supported size, and 600 to 1000 leaves none.
            if (minKeySize < 0 || minKeySize < 512 || maxKeySize > 4096 || maxKeySize < minKeySize)
                throw new InvalidOperationException("Invalid key size range.");

            this.minKeySize = minKeySize;
            this.maxKeySize = maxKeySize;

            // The supported list is rebuilt from the new bounds; parameters already cached stay,
            // even for sizes now outside the range, but are no longer handed out since requests
            // for them fail the size check.
            initSupportedKeySizes();
        }

        /// <summary>
        /// Gets the DH key size range: minimum to maximum.
        /// </summary>
        /// <param name="minKeySize">Minimum allowed key size. </param>
        /// <param name="maxKeySize">Maximum allowed key size. </param>
        public void GetDiffieHellmanKeySizeRange(out int minKeySize, out int maxKeySize)
        {
            minKeySize = this.minKeySize;
            maxKeySize = this.maxKeySize;
        }

        void initSupportedKeySizes()
        {
            List<int> keySizes = new List<int>();
            // Only these eight sizes can ever be listed; the range only filters them.
            int[] candidates = new int[] { 512, 1024, 1536, 2048, 2560, 3072, 3584, 4096 };
            foreach (int candidate in candidates)
            {
                if (IsSupportedKeySize(candidate))
                    keySizes.Add(candidate);
            }
            supportedKeySizes = keySizes.ToArray();
        }

        /// <summary>
        /// Determines whether the specified key size is supported by cache.
        /// </summary>
        /// <param name="keySize">Key size to check.</param>
        /// <returns>True if the key size is a multiple of 512 within the allowed range.</returns>
        public bool IsSupportedKeySize(int keySize)
        {
            // Masking with 511 tests divisibility by 512: 1536 & 511 is 0, while 1000 & 511 is
            // 488, so 1000 is refused.
            if ((keySize & 511) != 0)
                return false;
            if (keySize < minKeySize)
                return false;
            if (keySize > maxKeySize)
                return false;
            return true;
        }

        /// <summary>
        /// Returns key sizes that are supported by cache.
        /// </summary>
        /// <param name="minSize">Minimum key size limit. Note: this method also filters
        /// keys that are bellow specified value.</param> 
        /// <returns>Available supported key sizes.</returns>
        public int[] GetSupportedKeySizes(int minSize)
        {
            List<int> result = new List<int>();
            for (int i = 0; i < supportedKeySizes.Length; i++)
            {
                int candidate = supportedKeySizes[i];
                // Sizes below minSize are dropped as well as those outside the cache range; with
                // the default range and minSize 2000 the result is 2048 through 4096.
                if (candidate >= minSize)
                    result.Add(candidate);
            }
            return result.ToArray();
        }

        void checkKeySize(int keySize)
        {
            if ((keySize & 511) != 0)
                throw new InvalidOperationException("Key cache only supports key sizes that are multiple of 512.");
            if (keySize < minKeySize)
                throw new InvalidOperationException("Key is too short.");
            if (keySize > maxKeySize)
                throw new InvalidOperationException("Key is too long.");
        }

        /// <summary>
        /// Returns DH parameters from the cache. If none are available, a new set of
        /// parameters is generated and cached.
        /// </summary>
        public DiffieHellmanParameters GetDiffieHellmanParameters(int keySize)
        {
            checkKeySize(keySize);

            List<DiffieHellmanParameters> keyList;
            keyLists.TryGetValue(keySize, out keyList);
            if (keyList == null)
            {
                DiffieHellmanParameters keys = AsymmetricKeyAlgorithm.GenerateDiffieHellmanParameters(keySize);
                // Add re-derives the size from the generated parameters and checks it again, so
                // the new set must report exactly keySize to be cached under it.
                Add(keys);
                return keys;
            }

            // One counter is shared by all key sizes, so the index it yields for one size moves on
            // whenever any size is served. The modulo is taken unsigned, so it stays within the list
            // after the int wraps negative.
            return keyList[(int)((uint)keySelItr++ % (uint)keyList.Count)];
        }

        /// <summary>
        /// Clears this instance.
        /// </summary>
        public void Clear()
        {
            // Removes all stored parameters but keeps the range and rotation counter; the next
            // request for each size generates a fresh set.
            keyLists.Clear();
        }

        /// <summary>
        /// Adds the specified parameters to cache.
        /// </summary>
        /// <param name="parameters">The parameters to add.</param>
        public void Add(DiffieHellmanParameters parameters)
        {
            using (AsymmetricKeyAlgorithm alg = new AsymmetricKeyAlgorithm())
            {
                try
                {
                    // Importing the parameters is what reveals their key size; a failed import is
                    // rethrown as InvalidOperationException to match the other size errors.
                    alg.ImportKey(parameters);
                }
                catch (CryptographicException e)
                {
                    throw new InvalidOperationException("Key not supported.", e);
                }

                int keySize = alg.KeySize;
                addParamInternal(parameters, keySize);
            }
        }

        internal void addParamInternal(DiffieHellmanParameters parameters, int keySize)
        {
            // Adding the same parameters twice stores them twice, so they come up twice as often
            // in the rotation.
            checkKeySize(keySize);

            List<DiffieHellmanParameters> keyList;
            keyLists.TryGetValue(keySize, out keyList);
            if (keyList == null)
            {
                keyList = new List<DiffieHellmanParameters>();
                keyLists.Add(keySize, keyList);
            }

            keyList.Add(parameters);
        }
    }
}
