using System;
using System.Security.Cryptography;

namespace Dorvinor.Provisioning.Resources
{
	/// <summary>
	/// Windows data protection (DPAPI) of secrets kept in the registry, in the machine's or the
	/// current user's store.
	/// </summary>
	public class DataProtector
	{
		public enum Store { USE_MACHINE_STORE, USE_USER_STORE }

		private DataProtectionScope m_eScope;

		public DataProtector(Store eStore)
		{
			m_eScope = (eStore == Store.USE_MACHINE_STORE) ? DataProtectionScope.LocalMachine : DataProtectionScope.CurrentUser;
		}

		public byte[] Encrypt(byte[] plainText, byte[] optionalEntropy)
		{
			return ProtectedData.Protect(plainText, optionalEntropy, m_eScope);
		}

		public byte[] Decrypt(byte[] cipherText, byte[] optionalEntropy)
		{
			return ProtectedData.Unprotect(cipherText, optionalEntropy, m_eScope);
		}
	}
}
