/*
 * Builds a random instruction key (version bytes, IV, symmetric key material and salt), encrypts
 * it with a supplied public key, and uses the same material to encrypt field strings through the
 * Windows CryptoAPI in advapi32. The constructor picks AES-256 or 3DES from app configuration,
 * sizes the key layout, acquires a provider and generates the key. As a result,
 * EncryptedInstructionKey and InstructionCSP are ready once construction returns. EncryptFields
 * later slices the stored key in the same order, hashes the key material plus salt with SHA-1 and
 * derives the session key from that hash. Every call shares the provider handle, which only the
 * finalizer releases.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Dorvinor.Provisioning.Storage
{
    public class Encryption
    {
        /// <summary>
        /// The SIZE_* values are byte counts of the instruction key's parts. SIZE_SYM_KEY and
        /// SIZE_SYM_KEY_AES size the random material that gets hashed, not the length of the
        /// derived cipher key.
        /// </summary>
        public const int SIZE_CRYPT_VER = 2;
        public const int SIZE_IV = 8;
        public const int SIZE_IV_AES = 16;
        public const int SIZE_SYM_KEY = 128;
        public const int SIZE_SYM_KEY_AES = 256;
        public const int SIZE_SALT = 8;

        // export flags
        private const uint CRYPT_NO_SALT = 0x00000010;

        private const uint ERROR_MORE_DATA = 234;

        // various parameters
        private const uint KP_BLOCKLEN = 8;
        private const uint KP_KEYLEN = 9;
        private const uint KP_EFFECTIVE_KEYLEN = 19; //  get only
        /// <summary>
        /// The ALG_* pieces are OR-ed into CALG_* identifiers as class | type | sub-id; for example
        /// CALG_3DES = 0x6000 | 0x600 | 3 = 0x6603.
        /// </summary>
        private const uint ALG_CLASS_HASH = (4 << 13);
        private const uint ALG_TYPE_ANY = (0);
        private const uint ALG_SID_SHA1 = 4;
        private const uint ALG_CLASS_DATA_ENCRYPT = 3 << 13;
        private const uint ALG_TYPE_BLOCK = 3 << 9;
        private const uint ALG_SID_3DES = 3;
        private const uint KP_IV = 1;

        private const uint ALG_SID_AES_256 = 16;
        private const uint ALG_SID_RC5 = 13;   // RC5 block encryption
        private const uint ALG_SID_RC4 = 1;    // RC4 stream encryption
        private const uint ALG_TYPE_STREAM = (4 << 9);

        private const uint CALG_SHA1 = (ALG_CLASS_HASH | ALG_TYPE_ANY | ALG_SID_SHA1);
        private const uint CALG_3DES = (ALG_CLASS_DATA_ENCRYPT | ALG_TYPE_BLOCK | ALG_SID_3DES);
        private const uint CALG_RC4 = (ALG_CLASS_DATA_ENCRYPT | ALG_TYPE_STREAM | ALG_SID_RC4);
        private const uint CALG_RC5 = (ALG_CLASS_DATA_ENCRYPT | ALG_TYPE_BLOCK | ALG_SID_RC5);
        private const uint CALG_AES_256 = (ALG_CLASS_DATA_ENCRYPT | ALG_TYPE_BLOCK | ALG_SID_AES_256);

        /// <summary>
        /// These string codes are returned through InstructionCSP so callers can tell which of the
        /// two algorithms m_alg holds.
        /// </summary>
        private const string ALG_3DES = "0";
        private const string ALG_AES_256 = "3";

        private byte[] m_arrPublicKey = null;                       // The public key IT was sent
        private IntPtr m_hProvider;							        // CSP handle
        private byte[] m_arrInstructionKey = null;					// IK that we're sending to IT
        private byte[] m_arrEncryptedInstructionKey = null;			// A public key encrypted version of the IK

        private string insruction_CSP;
        uint m_alg;

        /// <summary>
        /// m_SizeTotal is the instruction key length: 2 + 8 + 128 + 8 = 146 bytes for 3DES, or 2 +
        /// 16 + 256 + 8 = 282 bytes for AES-256.
        /// </summary>
        int m_SizeTotal;
        int m_SizeIV = SIZE_IV;
        int m_SizeSymKey = SIZE_SYM_KEY;

        [DllImport("advapi32.dll")]
        public static extern bool CryptSetKeyParam(IntPtr hKey, uint dwParam, [In, Out] byte[] pbData, uint dwFlag);

        [DllImport("advapi32.dll")]
        public static extern bool CryptDestroyHash(IntPtr hHash);

        [DllImport("advapi32.dll")]
        public static extern bool CryptCreateHash(IntPtr m_hProvider, uint AlgId, IntPtr CryptKey, uint dwFlags, ref IntPtr hHash);

        [DllImport("advapi32.dll")]
        public static extern bool CryptHashData(IntPtr hHash, [In, Out] byte[] pbData, uint dwDataLength, uint dwFlags);

        [DllImport("advapi32.dll")]
        public static extern bool CryptDeriveKey(IntPtr m_hProvider, uint Algid, IntPtr hBaseData, uint dwFlags, ref IntPtr phKey);

        [DllImport("advapi32.dll")]
        public static extern bool CryptGetKeyParam(IntPtr hKey, uint dwParam, ref uint prop, ref uint dwDataLen, uint dwFlags);

        [DllImport("advapi32.dll")]
        public static extern bool CryptReleaseContext(IntPtr m_hProvider, uint dwFlags);

        [DllImport("advapi32.dll")]
        public static extern bool CryptImportKey(IntPtr m_hProvider, [In, Out] byte[] pbData, uint dwDataLen, IntPtr hPubKey, uint dwFlags, ref IntPtr phKey);

        [DllImport("advapi32.dll")]
        public static extern bool CryptDestroyKey(IntPtr hKey);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptEncrypt(IntPtr hKey, IntPtr hHash, bool bFinal, uint dwFlags, [In, Out] byte[] pbData, ref uint pdwDataLen, uint dwBufLen);
    

        //--------------------------------------------------
        //
        // Constructors, Destructors
        // -------------------------
        //
        //--------------------------------------------------
        // Name - Encryption Constructor
        //--------------------------------------------------
        // Stores the public key, initializes the crypto provider and generates the instruction key.
        //
        public Encryption(byte[] arrPublicKey)
        {

            // Only a case-insensitive match with the AES-256 setting selects AES; a missing, empty
            // or any other value falls back to 3DES.
            string strval = System.Configuration.ConfigurationManager.AppSettings[Provisioning.Resources.VALUE.CONFIG_ENCRYPTION];
            if (!string.IsNullOrEmpty(strval) && string.Compare(strval, Resources.VALUE.CONFIG_AES_256, true) == 0)
            {
                this.insruction_CSP = ALG_AES_256;
                this.m_alg = CALG_AES_256;
                m_SizeIV = SIZE_IV_AES;
                m_SizeSymKey = SIZE_SYM_KEY_AES;

            }
            else
            {
                m_SizeIV = SIZE_IV;
                m_SizeSymKey = SIZE_SYM_KEY;
                this.insruction_CSP = ALG_3DES;
                this.m_alg = CALG_3DES;
            }
            m_SizeTotal = (SIZE_CRYPT_VER + m_SizeIV + m_SizeSymKey + SIZE_SALT);

            m_arrPublicKey = arrPublicKey;

            // If this handle is IntPtr.Zero, GenerateInstructionKey leaves both key arrays null
            // and EncryptFields throws CryptographicException.
            m_hProvider = CryptoHelper.AcquireContext();
            this.GenerateInstructionKey();
        }

        //--------------------------------------------------
        //
        // Name - Encryption destructor
        //--------------------------------------------------
        //
        // Releases the crypto provider.
        //
        ~Encryption()
        {
            if (m_hProvider != IntPtr.Zero)
                CryptReleaseContext(m_hProvider, 0);
        }

        public byte[] EncryptedInstructionKey
        {
            get { return this.m_arrEncryptedInstructionKey; }
        }
        public string InstructionCSP
        {
            get { return this.insruction_CSP; }
        }

        /// <summary>
        /// Encrypts the data in independent chunks of SizeToEncrypt bytes, each call marked final,
        /// and concatenates the outputs. nFinalBufferSize must come from GetFinalBufferSize for the
        /// same chunk size and key. tempKey is reused as the in-place work buffer for every chunk,
        /// and when the input is shorter than one chunk the whole work buffer is returned.
        /// </summary>
        private byte[] EncryptData(uint SizeToEncrypt, byte[] DataToEncrypt, IntPtr theKey, uint nFinalBufferSize)
        {
            byte[] returnkey = new byte[nFinalBufferSize];
            byte[] tempKey = new byte[nFinalBufferSize];

            uint sizeData = (uint)DataToEncrypt.Length;

            if (sizeData < SizeToEncrypt)
            {
                Array.Copy(DataToEncrypt, 0, tempKey, 0, sizeData);
                CryptEncrypt(theKey, IntPtr.Zero, true, 0, tempKey, ref sizeData, nFinalBufferSize);
                returnkey = tempKey;
            }
            else
            {
                bool bContinue = true;
                uint nOffset = 0;
                uint nEncOffset = 0;
                uint nTempSize = 0;
                while (bContinue)
                {
                    // This branch handles the trailing partial chunk. When the length is an exact
                    // multiple of the chunk size, sizeData reaches 0 here and no extra call is
                    // made, matching GetFinalBufferSize.
                    if (sizeData < SizeToEncrypt)
                    {
                        bContinue = false;
                        if (sizeData > 0)
                        {
                            Array.Copy(DataToEncrypt, nOffset, tempKey, 0, sizeData);
                            CryptEncrypt(theKey, IntPtr.Zero, true, 0, tempKey, ref sizeData, nFinalBufferSize);
                            Array.Copy(tempKey, 0, returnkey, nEncOffset, sizeData);
                        }
                    }
                    else
                    {
                        nTempSize = SizeToEncrypt;
                        Array.Copy(DataToEncrypt, nOffset, tempKey, 0, SizeToEncrypt);
                        // nTempSize goes in as the plaintext length and comes back as the
                        // ciphertext length, which then advances the output offset.
                        CryptEncrypt(theKey, IntPtr.Zero, true, 0, tempKey, ref nTempSize, nFinalBufferSize);
                        Array.Copy(tempKey, 0, returnkey, nEncOffset, nTempSize);

                        nEncOffset += nTempSize;
                        nOffset += SizeToEncrypt;
                        sizeData -= SizeToEncrypt;
                    }

                }
            }
            return returnkey;
        }

        /// <summary>
        /// Encrypts strRaw with the session key derived from the instruction key and returns only
        /// the ciphertext; the IV, key material and salt leave this class only inside
        /// EncryptedInstructionKey. Throws CryptographicException if there is no provider or any
        /// CryptoAPI step fails.
        /// </summary>
        public byte[] EncryptFields(string strRaw)
    	{
    		if (m_hProvider == IntPtr.Zero)
    			throw new CryptographicException();
    
    		byte[] encryptedData = null;
            byte[] arrSessionVer = new byte[SIZE_CRYPT_VER];
    		byte[] arrIV		 = new byte[m_SizeIV];
            byte[] arrSymKey     = new byte[m_SizeSymKey];
    		byte[] arrSalt	     = new byte[SIZE_SALT];
    	
    		int nOffset = 0;
    
            // These slices follow the layout written by GenerateInstructionKey, so any change of
            // order or size must be made in both places. With 3DES the offsets are 0, 2, 10 and
            // 138.
            Array.Copy(m_arrInstructionKey, nOffset, arrSessionVer, 0, SIZE_CRYPT_VER);
            nOffset += SIZE_CRYPT_VER;
            Array.Copy(m_arrInstructionKey, nOffset, arrIV, 0, m_SizeIV);
            nOffset += m_SizeIV;
            Array.Copy(m_arrInstructionKey, nOffset, arrSymKey, 0, m_SizeSymKey);
            nOffset += m_SizeSymKey;
            Array.Copy(m_arrInstructionKey, nOffset, arrSalt, 0, SIZE_SALT);

    		// Create the SHA1 hash of the DES key
    		IntPtr hHash = IntPtr.Zero, hSymKey = IntPtr.Zero;
            // Each step runs only if the previous one succeeded, and bWorked carries the first
            // failure through to the throw after the handles are destroyed.
            bool bWorked = Encryption.CryptCreateHash(m_hProvider, CALG_SHA1, IntPtr.Zero, 0, ref hHash);
    		if (bWorked)
    			bWorked = Encryption.CryptHashData( hHash, arrSymKey, (uint)arrSymKey.Length, 0 );
    		if (bWorked)
    			bWorked = Encryption.CryptHashData( hHash, arrSalt, (uint)arrSalt.Length, 0 );
    
    		// The base data is the hash of key material followed by salt; swapping the two
    		// CryptHashData calls would derive a different key.
    		if (bWorked)
    			bWorked = Encryption.CryptDeriveKey( m_hProvider, m_alg, hHash,  0,  ref hSymKey );
    
    		// Initilizes the DES key with the IV
    		if (bWorked)
    			bWorked = Encryption.CryptSetKeyParam(hSymKey, KP_IV, arrIV, 0);
    		// Encrypt the extrae fields (if any)
    		if (bWorked)
    		{
    			TextConverter tc = new TextConverter();
    			byte[] arrUnicode = tc.MultibyteConvert( strRaw );
    	
    			uint nSize = (uint)arrUnicode.Length;
    			// Reserves the plaintext length and one cipher block (as long as the IV) for the
    			// padding of the first call, whose returned nSize sets the final buffer size.
    			encryptedData = new byte[nSize + m_SizeIV];
    			uint nBufSize = (uint)encryptedData.Length;
    			bWorked = Encryption.CryptEncrypt( hSymKey, IntPtr.Zero, true, 0, encryptedData, ref nSize, nBufSize );
    			if (bWorked)
    			{
    				// The exact-size buffer holds the plaintext at its start and zeros after it;
    				// the second call encrypts nSize plaintext bytes in place, and the result may
    				// fill up to the buffer length.
    				encryptedData = new byte[nSize];
    				for (int i = 0; i < arrUnicode.Length; i++)
    					encryptedData[i] = arrUnicode[i];
    	
    				nSize = (uint)arrUnicode.Length;
    				nBufSize = (uint)encryptedData.Length;
    				bWorked = Encryption.CryptEncrypt( hSymKey, IntPtr.Zero, true, 0, encryptedData, ref nSize, nBufSize );
    			}
    		}
    		// Both handles are destroyed on success and failure alike, before any exception is
    		// thrown.
    		if (IntPtr.Zero != hHash)
    			Encryption.CryptDestroyHash(hHash);
    		if (IntPtr.Zero != hSymKey)
    			Encryption.CryptDestroyKey(hSymKey);
    
    		if (!bWorked)
    			throw new CryptographicException();
    
    		return encryptedData;
    	}

        /// <summary>
        /// Computes the output size EncryptData needs by walking the same chunking and asking
        /// CryptEncrypt, with a null buffer, for each chunk's ciphertext length. For example, 146
        /// bytes in 64-byte chunks gives queries for 64, 64 and 18 bytes; if each chunk yields 128
        /// bytes, the total is 384.
        /// </summary>
        private uint GetFinalBufferSize(uint SizeToEncrypt, byte[] DataToEncrypt, IntPtr theKey)
        {
            uint nBufferSize = 0;
            uint sizeData = (uint)DataToEncrypt.Length;
            if (sizeData < SizeToEncrypt)
            {
                // There isn't enough data to do one encrypt loop, lets figure out
                // how large the buffer needs to be with one call
                Encryption.CryptEncrypt(theKey, IntPtr.Zero, true, 0, null, ref sizeData, 0);
                nBufferSize = sizeData;
            }
            else
            {
                bool bContinue = true;
                uint nTempVal = 0;
                while (bContinue)
                {
                    if (sizeData < SizeToEncrypt)
                    {
                        bContinue = false;
                        if (sizeData > 0)
                        {
                            nTempVal = sizeData;
                            Encryption.CryptEncrypt(theKey, IntPtr.Zero, true, 0, null, ref nTempVal, 0);
                            nBufferSize += nTempVal;
                        }
                    }
                    else
                    {
                        nTempVal = SizeToEncrypt;
                        Encryption.CryptEncrypt(theKey, IntPtr.Zero, true, 0, null, ref nTempVal, 0);
                        nBufferSize += nTempVal;
                    }
                    // After the last partial chunk this unsigned subtraction wraps, but bContinue
                    // is already false, so the loop ends.
                    sizeData -= SizeToEncrypt;
                }
            }
            return nBufferSize;
        }



        //--------------------------------------------------
        // Name - GenerateInstructionKey
        //--------------------------------------------------
        //
        // Generates a bunch of random data: the first 2 bytes are the version, followed by
        // the IV, the symmetric key and the salt.
        //
        private void GenerateInstructionKey()
        {
            // Without a provider, both m_arrInstructionKey and m_arrEncryptedInstructionKey stay
            // null.
            if (m_hProvider == IntPtr.Zero)
                return;
            m_arrInstructionKey = new byte[m_SizeTotal];
            RandomNumberGenerator rng = RandomNumberGenerator.Create();
            rng.GetBytes(m_arrInstructionKey);


            // The version bytes overwrite the random values with 1, so only the IV, key material
            // and salt stay random.
            for (int i = 0; i < SIZE_CRYPT_VER; i++)
                m_arrInstructionKey[i] = 1;

            // Encrypt and export the key
            IntPtr hPublicKey = IntPtr.Zero;
            bool bWorked = CryptImportKey(m_hProvider, m_arrPublicKey, (uint)m_arrPublicKey.Length, IntPtr.Zero, CRYPT_NO_SALT, ref hPublicKey);
            uint val = 0;
            uint valSize = 4; // Size of KP_BLOCKLEN
            // valSize is 4 because val is a uint. If this call fails, m_arrEncryptedInstructionKey
            // stays null while m_arrInstructionKey is set, so EncryptFields still works but
            // EncryptedInstructionKey returns null.
            bWorked = CryptGetKeyParam(hPublicKey, KP_BLOCKLEN, ref val, ref valSize, 0);
            if (bWorked)
            {
                // KP_BLOCKLEN is the returned block size in bits
                // We're encrypting data in two parts, so we only
                // use the first half of it right now.
                uint nSizeToEncrypt = val / 8 / 2;
                // For a 1024-bit key the chunk size is 1024 / 8 / 2 = 64 bytes, so a 146-byte 3DES
                // instruction key is encrypted as chunks of 64, 64 and 18 bytes.
                uint nBufferSize = GetFinalBufferSize(nSizeToEncrypt, m_arrInstructionKey, hPublicKey);
                m_arrEncryptedInstructionKey = EncryptData(nSizeToEncrypt, m_arrInstructionKey, hPublicKey, nBufferSize);
            }
            // The imported public key handle is destroyed whether or not encryption ran.
            if (hPublicKey != IntPtr.Zero)
                CryptDestroyKey(hPublicKey);


        }
    }
}
