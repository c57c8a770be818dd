/*
 * Generates an exportable key-exchange key pair in a CryptoAPI provider and exports it as public
 * and private key blobs. GenerateNewKey acquires the provider on first use and keeps it for later
 * calls, while the key handle lives only for the length of one generation. The blobs stay in byte
 * arrays exposed through PublicKey and PrivateKey. Dispose or the finalizer release any remaining
 * handles, once.
 */
using System;
using System.Runtime.InteropServices;

namespace Dorvinor.Provisioning.Storage
{
    public class PublicPrivateKeyGenerator : IDisposable
    {
        const int AT_KEYEXCHANGE = 1;
        const int CRYPT_EXPORTABLE = 1;
        const int PUBLICKEYBLOB = 6;
        const int PRIVATEKEYBLOB = 7;

        /// <summary>
        /// m_hProvider persists across GenerateNewKey calls. m_hKey is non-zero only between
        /// generation and a successful export, or after an export that failed.
        /// </summary>
        IntPtr m_hProvider;
        IntPtr m_hKey;
        byte[] m_arrPublicKey;
        byte[] m_arrPrivateKey;

        [DllImport("advapi32.dll")]
        private static extern bool CryptReleaseContext(IntPtr hProv, Int32 dwFlags);

        [DllImport("advapi32.dll")]
        private static extern bool CryptGenKey(IntPtr hProv, int AlgId, int dwFlags, ref IntPtr hKey);

        [DllImport("advapi32.dll")]
        private static extern bool CryptDestroyKey(IntPtr hKey);

        [DllImport("advapi32.dll")]
        private static extern bool CryptExportKey(IntPtr hKey, IntPtr hExpKey, Int32 dwBlobType, Int32 dwFlags, [In, Out] byte[] pbData, ref Int32 pdwDataLen);

        /// <summary>
        /// This flag is set by the first Dispose, so the handles are released only once, whether
        /// that call comes from Dispose() or from the finalizer.
        /// </summary>
        private bool bIsDisposed;

        //--------------------------------------------------
        //
        // Constructors, Destructors
        // -------------------------
        //
        //--------------------------------------------------
        // Name - PublicPrivateKeyGenerator Constructor
        //--------------------------------------------------
        // Creates an instance of PublicPrivateKeyGenerator
        //
        public PublicPrivateKeyGenerator()
        {
            m_hProvider = IntPtr.Zero;
            m_hKey = IntPtr.Zero;
        }

        //--------------------------------------------------
        // 
        // Name - PublicPrivateKeyGenerator Destructor
        //--------------------------------------------------
        // Called when the PublicPrivateKeyGenerator is about to be destroyed
        //
        ~PublicPrivateKeyGenerator()
        {
            this.Dispose(false);
        }

        //--------------------------------------------------
        //
        // Methods
        // -------
        //
        //--------------------------------------------------

        //--------------------------------------------------
        // Name - PublicKey
        //--------------------------------------------------
        // Specifies the read-only PublicKey as a byte array .
        //-----------------------------------------------------
        public byte[] PublicKey
        {
            // This is null until an export succeeds. After a failed GenerateNewKey, the two arrays
            // can belong to different key pairs, because the public blob is replaced before the
            // private export runs.
            get { return m_arrPublicKey; }
        }

        //--------------------------------------------------
        // 
        // Name - PrivateKey
        //--------------------------------------------------
        // Specifies the read-only PrivateKey as a byte array .
        //-----------------------------------------------------
        public byte[] PrivateKey
        {
            get { return m_arrPrivateKey; }
        }

        //--------------------------------------------------
        // 
        // Name - GenerateNewKey
        //--------------------------------------------------
        //
        // This will generate a key pair to be used in the exchange 
        // of the session key.
        //
        public bool GenerateNewKey()
        {
            // The provider is acquired lazily and reused; a zero handle from CryptoHelper makes
            // the call return false without touching the key arrays.
            if (m_hProvider == IntPtr.Zero)
            {
                m_hProvider = CryptoHelper.AcquireContext();
                if (m_hProvider == IntPtr.Zero)
                    return false;
            }
            // A key handle left behind by an earlier failed call is destroyed before a new pair
            // replaces it.
            if (m_hKey != IntPtr.Zero)
            {
                CryptDestroyKey(m_hKey);
                m_hKey = IntPtr.Zero;
            }
            // CRYPT_EXPORTABLE is what allows the PRIVATEKEYBLOB export below; without it only the
            // public blob could be exported.
            bool bWorked = PublicPrivateKeyGenerator.CryptGenKey(m_hProvider, AT_KEYEXCHANGE, CRYPT_EXPORTABLE, ref m_hKey);
            if (!bWorked)
                return false;

            int nKeyLength = 0;
            // This is a size query: a null buffer makes CryptExportKey write only the needed
            // length into nKeyLength, and the second call fills an array of exactly that size.
            PublicPrivateKeyGenerator.CryptExportKey(m_hKey, IntPtr.Zero, PUBLICKEYBLOB, 0, null, ref nKeyLength);

            m_arrPublicKey = new byte[nKeyLength];
            bWorked = PublicPrivateKeyGenerator.CryptExportKey(m_hKey, IntPtr.Zero, PUBLICKEYBLOB, 0, m_arrPublicKey, ref nKeyLength);
            if (!bWorked)
                return false;

            // nKeyLength is reset before the private size query because it still holds the public
            // blob length.
            nKeyLength = 0;
            PublicPrivateKeyGenerator.CryptExportKey(m_hKey, IntPtr.Zero, PRIVATEKEYBLOB, 0, null, ref nKeyLength);

            m_arrPrivateKey = new byte[nKeyLength];
            bWorked = PublicPrivateKeyGenerator.CryptExportKey(m_hKey, IntPtr.Zero, PRIVATEKEYBLOB, 0, m_arrPrivateKey, ref nKeyLength);
            if (!bWorked)
                return false;


            // The arrays now hold the key material, so the handle is released; the provider stays
            // open for the next call.
            CryptDestroyKey(m_hKey);
            m_hKey = IntPtr.Zero;

            return true;
        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        //--------------------------------------------------
        // 
        // Name - Dispose method
        //--------------------------------------------------
        // Called when the object is about to be disposed of.
        //      
        protected virtual void Dispose(bool in_bDoDisposeManaged)
        {
            // Both handles are native, so they are released whatever the value of
            // in_bDoDisposeManaged.
            if (!bIsDisposed)
            {
                if (m_hKey != IntPtr.Zero)
                {
                    CryptDestroyKey(m_hKey);
                    m_hKey = IntPtr.Zero;
                }
                if (m_hProvider != IntPtr.Zero)
                {
                    CryptReleaseContext(m_hProvider, 0);
                    m_hProvider = IntPtr.Zero;
                }
                bIsDisposed = true;
            }
        }


        #endregion
    }
}
