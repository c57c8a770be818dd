/*
 * Checks a user name, password and domain by running both sides of an NTLM handshake inside one
 * process through secur32.dll. A client context built from the supplied credentials and a server
 * context using the process's own inbound credentials exchange tokens twice, and completing all
 * four steps counts as a valid logon. The constructor copies the credentials into unmanaged
 * Unicode memory and reads the package's maximum token size, which sets the size of both token
 * buffers. Each Authenticate call allocates those buffers and pins the SecBuffer structs it
 * builds, then releases handles, pins and buffers in its finally block.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections;

/**
 * Windows SSPI Authentication support for .NET
 */

namespace Dorvinor.Provisioning
{
	public class SSPIAuthenticator
	{
		/// <summary>
		/// Holds one side's state between calls. fInitialized chooses between the first-call and
		/// continuation forms of the SSPI calls. The two handle flags record which handles actually
		/// exist, so FreeHandles releases only those.
		/// </summary>
		private class AUTH_SEQ
		{
			public bool fInitialized;
			public bool fHaveCredHandle;
			public bool fHaveCtxtHandle;
			public SecHandle hcred = new SecHandle();
			public SecHandle hctxt = new SecHandle();
		}

		/// <summary>
		/// Points at one side's output memory, together with the number of bytes the last SSPI call
		/// actually wrote there. The next step on the other side uses it as its input token.
		/// </summary>
		private class TokenBuffer
		{
			public IntPtr pBuffer;
			public int cbSize;

			public TokenBuffer(IntPtr ptr, int size)
			{
				this.pBuffer = ptr;
				this.cbSize = size;
			}
		}

		/// <summary>
		/// The lengths are counts of characters, excluding the terminator, and flags marks the
		/// strings as Unicode.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
		private struct SEC_WINNT_AUTH_IDENTITY
		{
			public IntPtr user;
			public int userLength;
			public IntPtr domain;
			public int domainLength;
			public IntPtr password;
			public int passwordLength;
			public int flags;
		}

		[StructLayout(LayoutKind.Sequential)]
		private struct SecBuffer
		{
			public int cbBuffer;
			public int BufferType;
			public IntPtr pvBuffer;
		}

		[StructLayout(LayoutKind.Sequential)]
		private struct SecBufferDesc
		{
			public int ulVersion;
			public int cBuffers;
			public IntPtr pBuffers;
		}

		[StructLayout(LayoutKind.Sequential)]
		private struct SecHandle
		{
			public IntPtr dwLower;
			public IntPtr dwUpper;
		}

		[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
		private struct SecPkgInfo
		{
			public Int32 fCapabilities;
			public Int16 wVersion;
			public Int16 wRPCID;
			public Int32 cbMaxToken;
			public IntPtr Name;
			public IntPtr Comment;
		}

		[StructLayout(LayoutKind.Sequential)]
		private struct TimeStamp
		{
			public int LowPart;
			public int HighPart;
		}

		[DllImport("secur32.dll", CharSet=CharSet.Unicode)]
		private static extern int AcceptSecurityContext(ref SecHandle phCredential, ref SecHandle phContext, ref SecBufferDesc pInput, int fContextReq, int TargetDataRep, ref SecHandle phNewContext, ref SecBufferDesc pOutput, out IntPtr pfContextAttr, out TimeStamp ptsExpiry);

		/// <summary>
		/// This binds the same entry point with the context as an IntPtr, so the first server call
		/// can pass a null context. InitializeSecurityContext and InitializeSecurityContext2 split
		/// the client's first call and its continuation in the same way.
		/// </summary>
		[DllImport("secur32.dll", EntryPoint="AcceptSecurityContext", CharSet=CharSet.Unicode)]
		private static extern int AcceptSecurityContext2(ref SecHandle phCredential, IntPtr phContext, ref SecBufferDesc pInput, int fContextReq, int TargetDataRep, ref SecHandle phNewContext, ref SecBufferDesc pOutput, out IntPtr pfContextAttr, out TimeStamp ptsExpiry);

		[DllImport("secur32.dll", EntryPoint="AcquireCredentialsHandle", CharSet=CharSet.Unicode)]
		private static extern int AcquireCredentialsHandle_Client(IntPtr pszPrincipal, string pszPackage, int fCredentialUse, IntPtr pvLogonID, ref SEC_WINNT_AUTH_IDENTITY pAuthData, IntPtr pGetKeyFn, IntPtr pvGetKeyArgument, out SecHandle phCredential, out TimeStamp ptsExpiry);

		/// <summary>
		/// Passing no auth data makes SSPI use the credentials of the calling process, whereas the
		/// client form passes the identity built in the constructor.
		/// </summary>
		[DllImport("secur32.dll", EntryPoint="AcquireCredentialsHandle", CharSet=CharSet.Unicode)]
		private static extern int AcquireCredentialsHandle_Server(IntPtr pszPrincipal, string pszPackage, int fCredentialUse, IntPtr pvLogonID, IntPtr pAuthData, IntPtr pGetKeyFn, IntPtr pvGetKeyArgument, out SecHandle phCredential, out TimeStamp ptsExpiry);

		[DllImport("secur32.dll", CharSet=CharSet.Unicode)]
		private static extern int CompleteAuthToken(ref SecHandle phContext, ref SecBufferDesc pToken);

		[DllImport("secur32.dll")]
		private static extern int DeleteSecurityContext(ref SecHandle pCtxtHandle);
		
		[DllImport("secur32.dll")]
		private static extern int FreeCredentialsHandle(ref SecHandle phCredential);

		[DllImport("secur32.dll")]
		private static extern int FreeContextBuffer(IntPtr pvContextBuffer);

		[DllImport("secur32.dll", CharSet=CharSet.Unicode)]
		private static extern int InitializeSecurityContext(ref SecHandle phCredential, IntPtr phContext, IntPtr pszTargetName, int fContextReq, int Reserved1, int TargetDataRep, IntPtr pInput, int Reserved2, ref SecHandle phNewContext, ref SecBufferDesc pOutput, ref IntPtr pfContextAttr, ref TimeStamp ptsExpiry);

		[DllImport("secur32.dll", EntryPoint="InitializeSecurityContext", CharSet=CharSet.Unicode)]
		private static extern int InitializeSecurityContext2(ref SecHandle phCredential, ref SecHandle phContext, IntPtr pszTargetName, int fContextReq, int Reserved1, int TargetDataRep, ref SecBufferDesc pInput, int Reserved2, ref SecHandle phNewContext, ref SecBufferDesc pOutput, ref IntPtr pfContextAttr, ref TimeStamp ptsExpiry);

		[DllImport("secur32.dll", CharSet=CharSet.Unicode)]
		private static extern int QuerySecurityPackageInfo(string pszPackageName, ref IntPtr ppPackageInfo);

		private const int SEC_WINNT_AUTH_IDENTITY_UNICODE = 0x2;
		private const int SECPKG_CRED_INBOUND = 0x00000001;
		private const int SECPKG_CRED_OUTBOUND = 0x00000002;
		private const int SECURITY_NATIVE_DREP = 0x00000010;
		private const int SECBUFFER_TOKEN = 2;
		private const string SECPKG_NTLM = "NTLM";

		private const int SEC_E_LOGON_DENIED = unchecked((int)0x8009030CL);
		/// <summary>
		/// These two positive statuses mean success but require CompleteAuthToken before the token
		/// is used. Negative statuses mean failure.
		/// </summary>
		private const int SEC_I_COMPLETE_NEEDED = unchecked((int)0x00090313L);
		private const int SEC_I_COMPLETE_AND_CONTINUE = unchecked((int)0x00090314L);

		private readonly IntPtr NULL = IntPtr.Zero;
		private SEC_WINNT_AUTH_IDENTITY m_oAuthIdentity;
		private int m_nTokenSize;
		/// <summary>
		/// Holds the pinned GCHandles from CreateSBD until Authenticate's finally block, so the
		/// SecBuffer structs keep fixed addresses while native code reads and updates them.
		/// </summary>
		private ArrayList m_oHandles;

		/// <summary>
		/// None of the three strings may be null, because their Length is read. Empty strings are
		/// accepted and give a length of zero.
		/// </summary>
		public SSPIAuthenticator(string user, string password, string domain)
		{
			m_oHandles = new ArrayList();

			m_oAuthIdentity.user = Marshal.StringToHGlobalUni(user);
			m_oAuthIdentity.password = Marshal.StringToHGlobalUni(password);
			m_oAuthIdentity.domain = Marshal.StringToHGlobalUni(domain);
			m_oAuthIdentity.userLength = user.Length;
			m_oAuthIdentity.passwordLength = password.Length;
			m_oAuthIdentity.domainLength = domain.Length;
			m_oAuthIdentity.flags = SEC_WINNT_AUTH_IDENTITY_UNICODE;

			m_nTokenSize = GetMaxTokenSize();
		}

		/// <summary>
		/// There is no Dispose, so the unmanaged credential strings stay allocated until the
		/// garbage collector runs this finalizer.
		/// </summary>
		~SSPIAuthenticator() 
		{
			Marshal.FreeHGlobal(m_oAuthIdentity.user);
			Marshal.FreeHGlobal(m_oAuthIdentity.password);
			Marshal.FreeHGlobal(m_oAuthIdentity.domain);
		}

		/// <summary>
		/// Any exception thrown by the four steps, including a logon denial, is swallowed and
		/// yields false. isAuth becomes true only after the fourth step returns.
		/// </summary>
		public bool Authenticate()
		{
			bool isAuth = false;
			AUTH_SEQ client = new AUTH_SEQ();
			AUTH_SEQ server = new AUTH_SEQ();
		
			IntPtr pClientToken = Marshal.AllocHGlobal(m_nTokenSize);
			IntPtr pServerToken = Marshal.AllocHGlobal(m_nTokenSize);
			TokenBuffer clientBuffer, serverBuffer;

			try
			{
				// Steps in order: client negotiate, server challenge, client response, server
				// verification. Each side reuses its own buffer, overwriting a token the other
				// side has already consumed.
				clientBuffer = GenerateClientContext(client, null, pClientToken);
				serverBuffer = GenerateServerContext(server, clientBuffer, pServerToken);
				clientBuffer = GenerateClientContext(client, serverBuffer, pClientToken);
				serverBuffer = GenerateServerContext(server, clientBuffer, pServerToken);
				isAuth = true;
			}
			catch { }
			finally
			{
				FreeHandles(client);
				FreeHandles(server);

				// The pins are freed only here, after every native call has finished. Clearing the
				// list lets the next call start empty.
				foreach (GCHandle handle in m_oHandles)
				{
					handle.Free();
				}
				m_oHandles.Clear();

				Marshal.FreeHGlobal(pClientToken);
				Marshal.FreeHGlobal(pServerToken);
			}

			return isAuth;
		}

		/// <summary>
		/// The flags keep handles that were never acquired out of these calls. For example, if
		/// acquiring the server credentials fails, only the client's handles are released.
		/// </summary>
		private void FreeHandles(AUTH_SEQ auth)
		{
			if (auth.fHaveCredHandle)
			{
				FreeCredentialsHandle(ref auth.hcred);
			}

			if (auth.fHaveCtxtHandle)
			{
				DeleteSecurityContext(ref auth.hctxt);
			}
		}

		/// <summary>
		/// On the first call this acquires outbound credentials for the stored identity and starts
		/// a context without input. Later calls pass hctxt as both the existing and the new
		/// context. Any negative status throws a plain Exception.
		/// </summary>
		private TokenBuffer GenerateClientContext(AUTH_SEQ oAuth, TokenBuffer oInput, IntPtr pOutput)
		{
			int ret = 0;
			TimeStamp exp = new TimeStamp();
			IntPtr attributes = NULL;

			if (!oAuth.fInitialized)
			{
				ret = AcquireCredentialsHandle_Client(NULL, SECPKG_NTLM, SECPKG_CRED_OUTBOUND, NULL, ref m_oAuthIdentity, NULL, NULL, out oAuth.hcred, out exp);
				if (ret < 0)
				{
					throw new Exception();
				}
				
				oAuth.fHaveCredHandle = true;
			}

			// The descriptor advertises the whole m_nTokenSize buffer. SSPI overwrites cbBuffer in
			// the pinned SecBuffer with the number of bytes it wrote.
			SecBufferDesc output = CreateSBD(pOutput, m_nTokenSize);
			
			if (oInput != null)
			{
				SecBufferDesc input = CreateSBD(oInput.pBuffer, oInput.cbSize);

				ret = InitializeSecurityContext2(ref oAuth.hcred, ref oAuth.hctxt, NULL, 0, 0, SECURITY_NATIVE_DREP, ref input, 0, ref oAuth.hctxt, ref output, ref attributes, ref exp);
			}
			else
			{
				ret = InitializeSecurityContext(ref oAuth.hcred, NULL, NULL, 0, 0, SECURITY_NATIVE_DREP, NULL, 0, ref oAuth.hctxt, ref output, ref attributes, ref exp);
			}

			if (ret < 0)
			{
				throw new Exception();
			}

			// These flags are set only after success, so if the first call fails, FreeHandles
			// skips the context.
			oAuth.fHaveCtxtHandle = true;
			oAuth.fInitialized = true;

			if (ret == SEC_I_COMPLETE_NEEDED || ret == SEC_I_COMPLETE_AND_CONTINUE)
			{
				ret = CompleteAuthToken(ref oAuth.hctxt, ref output);
				if (ret < 0)
				{
					throw new Exception();
				}
			}

			// The SecBuffer is read back from pinned memory because that is where the native call
			// updated cbBuffer. A full-size buffer comes back reporting only the bytes of the
			// token actually written.
			SecBuffer sb = (SecBuffer)Marshal.PtrToStructure(output.pBuffers, typeof(SecBuffer));
			return new TokenBuffer(pOutput, sb.cbBuffer);
		}

		/// <summary>
		/// Unlike the client, credential acquisition here must return exactly zero. oInput must not
		/// be null because its pointer is read; Authenticate always passes the client's token.
		/// </summary>
		private TokenBuffer GenerateServerContext(AUTH_SEQ oAuth, TokenBuffer oInput, IntPtr pOutput)
		{
			int ret = 0;
			TimeStamp exp = new TimeStamp();
			IntPtr attributes = NULL;

			if (!oAuth.fInitialized)
			{
				ret = AcquireCredentialsHandle_Server(NULL, SECPKG_NTLM, SECPKG_CRED_INBOUND, NULL, NULL, NULL, NULL, out oAuth.hcred, out exp);
				if (ret != 0)
				{
					throw new Exception();
				}

				oAuth.fHaveCredHandle = true;
			}

			SecBufferDesc output = CreateSBD(pOutput, m_nTokenSize);
			SecBufferDesc input = CreateSBD(oInput.pBuffer, oInput.cbSize);

			if (oAuth.fInitialized)
			{
				ret = AcceptSecurityContext(ref oAuth.hcred, ref oAuth.hctxt, ref input, 0, SECURITY_NATIVE_DREP, ref oAuth.hctxt, ref output, out attributes, out exp);
			}
			else
			{
				ret = AcceptSecurityContext2(ref oAuth.hcred, NULL, ref input, 0, SECURITY_NATIVE_DREP, ref oAuth.hctxt, ref output, out attributes, out exp);
			}

			// A denied logon throws the same Exception type as any other failure, so
			// Authenticate's result cannot tell them apart.
			if (ret == SEC_E_LOGON_DENIED)
			{
				throw new Exception();
			}

			if (ret < 0)
			{
				throw new Exception();
			}

			oAuth.fHaveCtxtHandle = true;
			oAuth.fInitialized = true;

			if (ret == SEC_I_COMPLETE_NEEDED || ret == SEC_I_COMPLETE_AND_CONTINUE)
			{
				ret = CompleteAuthToken(ref oAuth.hctxt, ref output);
				if (ret < 0)
				{
					throw new Exception();
				}
			}

			SecBuffer sb = (SecBuffer)Marshal.PtrToStructure(output.pBuffers, typeof(SecBuffer));
			return new TokenBuffer(pOutput, sb.cbBuffer);
		}

		/// <summary>
		/// The SecBuffer is boxed and pinned so its address can go into the descriptor, and the
		/// handle is recorded so it can be freed later. A full Authenticate run pins seven: one on
		/// the client's first call and two on each of the other three calls.
		/// </summary>
		private SecBufferDesc CreateSBD(IntPtr pBuffer, int nBufferSize)
		{
			SecBuffer sb = new SecBuffer();
			sb.cbBuffer = nBufferSize;
			sb.BufferType = SECBUFFER_TOKEN;
			sb.pvBuffer = pBuffer;
			GCHandle handle = GCHandle.Alloc(sb, GCHandleType.Pinned);
			m_oHandles.Add(handle);

			SecBufferDesc sbd = new SecBufferDesc();
			sbd.ulVersion = 0;
			sbd.cBuffers = 1;
			sbd.pBuffers = handle.AddrOfPinnedObject();
			return sbd;
		}

		private int GetMaxTokenSize()
		{
			IntPtr pkgInfoPtr = NULL;
			// The returned status is not checked. The struct is read from the pointer this call
			// fills, and FreeContextBuffer then releases that native memory.
			QuerySecurityPackageInfo(SECPKG_NTLM, ref pkgInfoPtr);

			SecPkgInfo pkgInfo = (SecPkgInfo)Marshal.PtrToStructure(pkgInfoPtr, typeof(SecPkgInfo));
			int max = pkgInfo.cbMaxToken;

			FreeContextBuffer(pkgInfoPtr);

			return max;
		}
	}
}
