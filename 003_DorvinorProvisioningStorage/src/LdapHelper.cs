/*
 * Wraps the native Windows LDAP client (wldap32) for opening connections, binding, searching,
 * reading attribute values, and adding, changing or deleting entries. Connections and results are
 * raw handles passed around as IntPtr. A caller gets a connection from one of the Connect methods,
 * which return IntPtr.Zero on failure. It then searches to get a result message, walks the entries
 * with GetFirstEntry and GetNextEntry, and reads their values. Finally it releases the result with
 * Free and the connection with Disconnect. Data handed to native code is either pinned through
 * GCHandles, freed after the synchronous call, or copied into unmanaged memory by AllocLDAPMod and
 * AllocList and released by their matching Free methods.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.DirectoryServices;

namespace Dorvinor.Provisioning.Storage {
	/// <summary>
	/// Static-only helper; the private constructor keeps it from being instantiated.
	/// </summary>
	public sealed class LdapHelper {
		#region Public Structures

		[StructLayout(LayoutKind.Sequential)]
		private struct BERVAL {
			public int size;
			public IntPtr data;
		};

		[StructLayout(LayoutKind.Sequential)]
		public struct LDAPMOD {
			public int operation;
			public IntPtr attribute;
			public IntPtr vals;
		};

		[StructLayout(LayoutKind.Sequential)]
		public struct SEC_WINNT_AUTH_IDENTITY {
			public IntPtr user;
			public int user_length;
			public IntPtr domain;
			public int domain_length;
			public IntPtr password;
			public int password_length;
			public int flags;
		};

		[StructLayout(LayoutKind.Sequential)]
		public class ARRAY_PTR {
			public IntPtr ptr1 = IntPtr.Zero;
			public IntPtr ptr2 = IntPtr.Zero;
			public IntPtr ptr3 = IntPtr.Zero;
			public IntPtr ptr4 = IntPtr.Zero;
			public IntPtr ptr5 = IntPtr.Zero;
			public IntPtr ptr6 = IntPtr.Zero;
			public IntPtr ptr7 = IntPtr.Zero;
			public IntPtr ptr8 = IntPtr.Zero;
			public IntPtr ptr9 = IntPtr.Zero;
			public IntPtr ptr10 = IntPtr.Zero;
			public IntPtr ptr11 = IntPtr.Zero;
			public IntPtr ptr12 = IntPtr.Zero;
			public IntPtr ptr13 = IntPtr.Zero;
			public IntPtr ptr14 = IntPtr.Zero;
			public IntPtr ptr15 = IntPtr.Zero;
			public IntPtr ptr16 = IntPtr.Zero;
			public IntPtr ptr17 = IntPtr.Zero;
			public IntPtr ptr18 = IntPtr.Zero;
			public IntPtr ptr19 = IntPtr.Zero;
			public IntPtr ptr20 = IntPtr.Zero;
			public IntPtr ptr21 = IntPtr.Zero;
			public IntPtr ptr22 = IntPtr.Zero;
			public IntPtr ptr23 = IntPtr.Zero;
			public IntPtr ptr24 = IntPtr.Zero;
			public IntPtr ptr25 = IntPtr.Zero;

			public ARRAY_PTR() {}

			/// <summary>
			/// Copies the address of each pinned object in order, e.g. three handles fill ptr1 to
			/// ptr3 and leave the rest zero. Handles past the 25th are not copied. The handles must
			/// stay allocated while the block is in use.
			/// </summary>
			public ARRAY_PTR(GCHandle[] handles) {
				if(handles.Length>0) ptr1 = handles[0].AddrOfPinnedObject();
				if(handles.Length>1) ptr2 = handles[1].AddrOfPinnedObject();
				if(handles.Length>2) ptr3 = handles[2].AddrOfPinnedObject();
				if(handles.Length>3) ptr4 = handles[3].AddrOfPinnedObject();
				if(handles.Length>4) ptr5 = handles[4].AddrOfPinnedObject();
				if(handles.Length>5) ptr6 = handles[5].AddrOfPinnedObject();
				if(handles.Length>6) ptr7 = handles[6].AddrOfPinnedObject();
				if(handles.Length>7) ptr8 = handles[7].AddrOfPinnedObject();
				if(handles.Length>8) ptr9 = handles[8].AddrOfPinnedObject();
				if(handles.Length>9) ptr10 = handles[9].AddrOfPinnedObject();
				if(handles.Length>10) ptr11 = handles[10].AddrOfPinnedObject();
				if(handles.Length>11) ptr12 = handles[11].AddrOfPinnedObject();
				if(handles.Length>12) ptr13 = handles[12].AddrOfPinnedObject();
				if(handles.Length>13) ptr14 = handles[13].AddrOfPinnedObject();
				if(handles.Length>14) ptr15 = handles[14].AddrOfPinnedObject();
				if(handles.Length>15) ptr16 = handles[15].AddrOfPinnedObject();
				if(handles.Length>16) ptr17 = handles[16].AddrOfPinnedObject();
				if(handles.Length>17) ptr18 = handles[17].AddrOfPinnedObject();
				if(handles.Length>18) ptr19 = handles[18].AddrOfPinnedObject();
				if(handles.Length>19) ptr20 = handles[19].AddrOfPinnedObject();
				if(handles.Length>20) ptr21 = handles[20].AddrOfPinnedObject();
				if(handles.Length>21) ptr22 = handles[21].AddrOfPinnedObject();
				if(handles.Length>22) ptr23 = handles[22].AddrOfPinnedObject();
				if(handles.Length>23) ptr24 = handles[23].AddrOfPinnedObject();
				if(handles.Length>24) ptr25 = handles[24].AddrOfPinnedObject();
			}

			/// <summary>
			/// Same filling rule as the handle overload, but takes addresses that are already
			/// unmanaged. Each item must be a boxed IntPtr or the cast throws.
			/// </summary>
			public ARRAY_PTR(System.Collections.ArrayList intptr_array) {
				if(intptr_array.Count > 0) ptr1 = (IntPtr)intptr_array[0];
				if(intptr_array.Count > 1) ptr2 = (IntPtr)intptr_array[1];
				if(intptr_array.Count > 2) ptr3 = (IntPtr)intptr_array[2];
				if(intptr_array.Count > 3) ptr4 = (IntPtr)intptr_array[3];
				if(intptr_array.Count > 4) ptr5 = (IntPtr)intptr_array[4];
				if(intptr_array.Count > 5) ptr6 = (IntPtr)intptr_array[5];
				if(intptr_array.Count > 6) ptr7 = (IntPtr)intptr_array[6];
				if(intptr_array.Count > 7) ptr8 = (IntPtr)intptr_array[7];
				if(intptr_array.Count > 8) ptr9 = (IntPtr)intptr_array[8];
				if(intptr_array.Count > 9) ptr10 = (IntPtr)intptr_array[9];
				if(intptr_array.Count > 10) ptr11 = (IntPtr)intptr_array[10];
				if(intptr_array.Count > 11) ptr12 = (IntPtr)intptr_array[11];
				if(intptr_array.Count > 12) ptr13 = (IntPtr)intptr_array[12];
				if(intptr_array.Count > 13) ptr14 = (IntPtr)intptr_array[13];
				if(intptr_array.Count > 14) ptr15 = (IntPtr)intptr_array[14];
				if(intptr_array.Count > 15) ptr16 = (IntPtr)intptr_array[15];
				if(intptr_array.Count > 16) ptr17 = (IntPtr)intptr_array[16];
				if(intptr_array.Count > 17) ptr18 = (IntPtr)intptr_array[17];
				if(intptr_array.Count > 18) ptr19 = (IntPtr)intptr_array[18];
				if(intptr_array.Count > 19) ptr20 = (IntPtr)intptr_array[19];
				if(intptr_array.Count > 20) ptr21 = (IntPtr)intptr_array[20];
				if(intptr_array.Count > 21) ptr22 = (IntPtr)intptr_array[21];
				if(intptr_array.Count > 22) ptr23 = (IntPtr)intptr_array[22];
				if(intptr_array.Count > 23) ptr24 = (IntPtr)intptr_array[23];
				if(intptr_array.Count > 24) ptr25 = (IntPtr)intptr_array[24];
			}
		}

		/// <summary>
		/// Managed mirror of a native access-entry layout: integer fields followed by a pointer to
		/// the trustee name.
		/// </summary>
		public struct EXPLICIT_ACCESS {
			public int access_permissions;
			public int access_mode;
			public int inheritance;
			public int multiple_trustee;
			public int multiple_trustee_operation;
			public int trustee_form;
			public int trustee_type;
			public IntPtr name;
		};

		/// <summary>
		/// Pairs a pinned handle with a SID pointer so both are released together. bStringSid
		/// records which allocator produced the SID.
		/// </summary>
		public class ACE {
			public GCHandle hAce;
			public IntPtr pSid;
			public bool bStringSid;
			public ACE(GCHandle ace, IntPtr sid) {
				this.hAce = ace;
				this.pSid = sid;
				this.bStringSid = false;
			}

			public ACE(GCHandle ace, IntPtr sid, bool stringSid):this(ace, sid) {
				this.bStringSid = stringSid;
			}

			/// <summary>
			/// A string-converted SID is released with LocalFree, any other with FreeHGlobal.
			/// Calling Free twice would free the handle and the SID twice.
			/// </summary>
			public void Free() {
				this.hAce.Free();
				if (this.bStringSid == true) 
					LdapHelper.LocalFree(this.pSid);
				else 
					Marshal.FreeHGlobal(this.pSid);
			}
		}

		/// <summary>
		/// Builds one critical LDAP server control whose value is a BER-encoded integer. It also
		/// builds a pointer array holding that control, ready to pass as the serverControls
		/// argument. The object owns the OID string, the flattened BER value and two pinned handles
		/// until Free runs.
		/// </summary>
		private class LDAPControlHelper {
			private struct BERVAL {
				public int bv_len;
				public IntPtr bv_val;
			};

			private struct LDAPControl {
				public IntPtr ldctl_oid;
				public BERVAL ldctl_value;
				public int ldctl_iscritical;
			};

			private IntPtr m_pOID;
			private GCHandle[] m_gcControl;
			private IntPtr m_pBerVal;
			private GCHandle[] m_gcArray;

			[DllImport("wldap32.dll")]
			private static extern IntPtr ber_alloc_t(int options);

			[DllImport("wldap32.dll")]
			private static extern void ber_free(IntPtr pBerElement, int fBuf);

			[DllImport("wldap32.dll")]
			private static extern void ber_bvfree(IntPtr pBerVal);

			[DllImport("wldap32.dll", CharSet=CharSet.Ansi)]
			private static extern void ber_printf(IntPtr pBerElement, string fmt, int val);

			[DllImport("wldap32.dll")]
			private static extern void ber_flatten(IntPtr pBerElement, out IntPtr pBerVal);

			/// <summary>
			/// The control value is the integer wrapped in a BER sequence. If the BER element
			/// cannot be allocated, every field stays zero and GetAddrOfArray returns IntPtr.Zero,
			/// so the search or modify goes ahead with no control.
			/// </summary>
			public LDAPControlHelper(string szOID, int nValue) {
				m_pOID = IntPtr.Zero;
				m_gcControl = null;
				m_pBerVal = IntPtr.Zero;
				m_gcArray = null;

				IntPtr pBerElement = ber_alloc_t(1);
				if(pBerElement==IntPtr.Zero) return;

				// "{i}" encodes a sequence holding a single integer; ber_flatten then copies the
				// encoding into a new berval kept in m_pBerVal.
				ber_printf(pBerElement, "{i}", nValue);
				ber_flatten(pBerElement, out m_pBerVal);
				// Only the length and data pointer are copied out. bv_val still points into the
				// memory owned by m_pBerVal, so that memory must outlive the control.
				BERVAL berval = (BERVAL)Marshal.PtrToStructure(m_pBerVal, typeof(BERVAL));
				// The flattened copy is independent of the element, so the element can be released
				// here.
				ber_free(pBerElement, 1);

				// ANSI copy of the OID, owned by this object until Free.
				m_pOID = Marshal.StringToHGlobalAnsi(szOID);

				LDAPControl control = new LDAPControl();
				control.ldctl_oid = m_pOID;
				// Critical, so a server that does not recognise the control fails the request
				// instead of ignoring it.
				control.ldctl_iscritical = 1;
				control.ldctl_value.bv_val = berval.bv_val;
				control.ldctl_value.bv_len = berval.bv_len;

				// The struct is boxed into a pinned handle so its address stays fixed while native
				// code reads it.
				m_gcControl = new GCHandle[1];
				m_gcControl[0] = GCHandle.Alloc(control, GCHandleType.Pinned);

				// One-entry pointer array; the remaining zero slots end the list.
				ARRAY_PTR controls = new ARRAY_PTR();
				controls.ptr1 = GetAddrOfControl();
				m_gcArray = new GCHandle[1];
				m_gcArray[0] = GCHandle.Alloc(controls, GCHandleType.Pinned);
			}

			/// <summary>
			/// Frees unmanaged memory and pinned handles if the owner never called Free. Free
			/// zeroes each field, so a second run is harmless.
			/// </summary>
			~LDAPControlHelper() {
				Free();
			}

			/// <summary>
			/// Each field is checked and cleared after release, so calling Free more than once is
			/// harmless.
			/// </summary>
			public void Free() {
				if(m_pOID!=IntPtr.Zero) {
					Marshal.FreeHGlobal(m_pOID);
					m_pOID = IntPtr.Zero;
				}
				if(m_pBerVal!=IntPtr.Zero) {
					ber_bvfree(m_pBerVal);
					m_pBerVal = IntPtr.Zero;
				}
				if(m_gcControl!=null) {
					m_gcControl[0].Free();
					m_gcControl = null;
				}
				if(m_gcArray!=null) {
					m_gcArray[0].Free();
					m_gcArray = null;
				}
			}

			/// <summary>
			/// Returns IntPtr.Zero once Free has run or if construction stopped early.
			/// </summary>
			public IntPtr GetAddrOfControl() {
				if(m_gcControl==null) return IntPtr.Zero;
				return m_gcControl[0].AddrOfPinnedObject();
			}

			/// <summary>
			/// This is the address to pass to ldap_search_ext_s or ldap_modify_ext_s. It is only
			/// valid until Free.
			/// </summary>
			public IntPtr GetAddrOfArray() {
				if(m_gcArray==null) return IntPtr.Zero;
				return m_gcArray[0].AddrOfPinnedObject();
			}
		}

		#endregion Public Structures

		[DllImport("wldap32.dll")]
		public static extern IntPtr ldap_first_entry(IntPtr ld, IntPtr msg);

		[DllImport("wldap32.dll")]
		public static extern IntPtr ldap_next_entry(IntPtr ld, IntPtr msg);
		
		[DllImport("wldap32.dll")]
		public static extern int ldap_search_s(IntPtr ld, string search_base, int scope, string filter, IntPtr attribs, int attrs_only, out IntPtr result);

		// to get the SD when using a normal query:
		private const string LDAP_SERVER_SD_FLAGS_OID = "1.2.840.113556.1.4.801";

		/// <summary>
		/// Extended search; serverControls takes a pointer array such as
		/// LDAPControlHelper.GetAddrOfArray. The result must be released with ldap_msgfree.
		/// </summary>
		[DllImport("wldap32.dll")]
		public static extern int ldap_search_ext_s(
			IntPtr ld, 
			string search_base,
			int scope,
			string filter,
			IntPtr attribs,
			int attrs_only,
			IntPtr serverControls, 
			IntPtr clientControls,
			IntPtr timeout,
			int sizelimit, 
			out IntPtr result);

		[DllImport("wldap32.dll")]
		public static extern int ldap_msgfree(IntPtr msg);

		[DllImport("wldap32.dll")]
		public static extern int ldap_modify_s(IntPtr ld, string dn, IntPtr modify);

		[DllImport("wldap32.dll")]
		public static extern int ldap_modify_ext_s(IntPtr ld, string dn, IntPtr modify, IntPtr serverControls, IntPtr clientControls);

		[DllImport("wldap32.dll")]
		public static extern IntPtr ldap_sslinit(string server, int port, int secure);

		[DllImport("wldap32.dll")]
		public static extern int ldap_set_option(IntPtr ld, int option, ref IntPtr invalue);

		[DllImport("wldap32.dll")]
		public static extern int ldap_unbind(IntPtr ld);

		[DllImport("wldap32.dll")]
		public static extern int ldap_connect(IntPtr ld, IntPtr timeout);

		[DllImport("wldap32.dll")]
		public static extern int ldap_get_option(IntPtr ld, int option, out IntPtr outvalue);

		[DllImport("wldap32.dll")]
		public static extern IntPtr ldap_get_values_len(IntPtr ld, IntPtr entry, string attr);

		[DllImport("wldap32.dll")]
		public static extern int ldap_value_free_len(IntPtr vals);

		/// <summary>
		/// Passing IntPtr.Zero for both dn and credential binds as the identity the process runs
		/// under.
		/// </summary>
		[DllImport("wldap32.dll", EntryPoint = "ldap_bind_s")] 
		public static extern int ldap_bind_s(IntPtr ld, IntPtr dn, IntPtr credential, ulong method);

		[DllImport("wldap32.dll", EntryPoint="ldap_simple_bind_s")] 
		public static extern int ldap_simple_bind_s(IntPtr ld, string username, string password);
		
		/// <summary>
		/// Both this and ldap_get_multi_value map to ldap_get_values, which returns a
		/// NULL-terminated array of string pointers. The names only show whether the caller reads
		/// the first entry or all of them.
		/// </summary>
		[DllImport("wldap32.dll", EntryPoint="ldap_get_values")]
		public static extern IntPtr ldap_get_single_value(IntPtr ld, IntPtr entry, string attr);

		[DllImport("wldap32.dll")]
		public static extern int ldap_value_free(IntPtr vals);

		[DllImport("wldap32.dll", EntryPoint="ldap_get_values")]
		public static extern IntPtr ldap_get_multi_value(IntPtr ld, IntPtr entry, string attr);

		/// <summary>
		/// Releases memory from Win32 local-heap allocators, which ACE.Free uses for
		/// string-converted SIDs.
		/// </summary>
		[DllImport("kernel32.dll")]
		public static extern int LocalFree(IntPtr hMem);

		[DllImport("wldap32.dll")]
		public static extern void ldap_memfree(IntPtr mem_ptr);

		[DllImport("wldap32.dll")]
		public static extern IntPtr ldap_get_dn(IntPtr ld, IntPtr entry);

		[DllImport("wldap32.dll")]
		public static extern int ldap_add_s(IntPtr ldap, string dn, IntPtr attrs);

		[DllImport("wldap32.dll")]
		public static extern int ldap_count_entries(IntPtr ldap, IntPtr result);

		[DllImport("wldap32.dll")]
		public static extern int ldap_delete_s(IntPtr ldap, string dn);

		/// <summary>
		/// Every wrapper here compares return codes against this value to decide success.
		/// </summary>
		public const int LDAP_SUCCESS = 0x00000000;
		const int SEC_WINNT_AUTH_IDENTITY_UNICODE = 0x2;
		const int DACL_SECURITY_INFORMATION = 0x4;

		#region Public Functions

		private LdapHelper() {}

		/// <summary>
		/// Builds a single-value LDAPMOD from pinned ANSI strings. Slot 0 of the returned array
		/// holds the LDAPMOD; slots 1 to 3 hold the attribute name, the value and the value list.
		/// The caller must free all four handles after the native call. Freeing them earlier leaves
		/// native code reading unpinned memory.
		/// </summary>
		public static GCHandle[] GetLDAPMod(IntPtr ldap, string attr, string val, int operation) {
			GCHandle[] handles = new GCHandle[4];

			GCHandle attr_handle = GetGCHandle(attr);
			GCHandle val_handle = GetGCHandle(val);

			// The value list holds one pointer; the rest of the block is zero and ends the list.
			ARRAY_PTR vals = new ARRAY_PTR();
			vals.ptr1 = val_handle.AddrOfPinnedObject();
			GCHandle vals_handle = GCHandle.Alloc(vals, GCHandleType.Pinned);

			LDAPMOD ldapmod = new LDAPMOD();
			ldapmod.operation = operation;
			ldapmod.attribute = attr_handle.AddrOfPinnedObject();
			ldapmod.vals = vals_handle.AddrOfPinnedObject();
			GCHandle handle = GCHandle.Alloc(ldapmod, GCHandleType.Pinned);

			handles[0] = handle;
			handles[1] = attr_handle;
			handles[2] = val_handle;
			handles[3] = vals_handle;

			return handles;
		}

		/// <summary>
		/// Multi-value form. The handle order differs from the single-value overload: 0 is the
		/// LDAPMOD, 1 the value list, 2 the attribute name, and from 3 on one handle per value,
		/// e.g. two values give 5 handles.
		/// </summary>
		public static GCHandle[] GetLDAPMod(IntPtr ldap, string attr, System.Collections.ArrayList val_list, int operation) {
			GCHandle[] handles = new GCHandle[3+val_list.Count];

			GCHandle attr_handle = GetGCHandle(attr);

			GCHandle[] val_handles = new GCHandle[val_list.Count];
			for(int i=0;i<val_list.Count;i++) {
				val_handles[i] = GetGCHandle((string)val_list[i]);
				handles[i+3] = val_handles[i];
			}

			// ARRAY_PTR copies at most 25 value addresses, so values beyond that are not sent.
			ARRAY_PTR vals = new ARRAY_PTR(val_handles);
			GCHandle vals_handle = GCHandle.Alloc(vals, GCHandleType.Pinned);

			LDAPMOD ldapmod = new LDAPMOD();
			ldapmod.operation = operation;
			ldapmod.attribute = attr_handle.AddrOfPinnedObject();
			ldapmod.vals = vals_handle.AddrOfPinnedObject();
			GCHandle handle = GCHandle.Alloc(ldapmod, GCHandleType.Pinned);

			handles[0] = handle;
			handles[1] = vals_handle;
			handles[2] = attr_handle;

			return handles;
		}


		/// <summary>
		/// Opens a connection without binding. ret reports the last native status, and the method
		/// returns IntPtr.Zero after unbinding on any failed step. If ldap_sslinit itself fails,
		/// ret stays LDAP_SUCCESS even though the result is zero.
		/// </summary>
		private static IntPtr InitConnect(string server, int port, bool bUseSSL, out int ret) {
			ret = LDAP_SUCCESS;
			IntPtr ldap = ldap_sslinit(server, port, (bUseSSL ? 1 : 0));
			if(ldap == IntPtr.Zero)  return IntPtr.Zero;

			IntPtr pValue = IntPtr.Zero;
			// The protocol version goes through ldap_set_option as a pointer-sized integer value.
			pValue                        = new IntPtr(LDAP.LDAP_PROTOCOL_VERSION3);
			ret = ldap_set_option(ldap, LDAP.LDAP_OPT_PROTOCOL_VERSION, ref pValue);
			if (ret!= LDAP_SUCCESS) {
				Disconnect(ldap);
				return IntPtr.Zero;
			}

			// The first connect happens before the SSL option is checked.
			ret = ldap_connect(ldap, IntPtr.Zero);
			if (ret != LDAP_SUCCESS) {
				Disconnect(ldap);
				return IntPtr.Zero;
			}

			// If the SSL option reads as off, it is turned on. The connection is then connected
			// again so the setting applies.
			if(bUseSSL) {
				pValue = IntPtr.Zero;
				ret = ldap_get_option(ldap, LDAP.LDAP_OPT_SSL, out pValue);
				if(ret!=LDAP_SUCCESS) {
					Disconnect(ldap);
					return IntPtr.Zero;
				}
				if(pValue==IntPtr.Zero) {
					pValue = new IntPtr(1);
					ret = ldap_set_option(ldap, LDAP.LDAP_OPT_SSL, ref pValue);
					if(ret!=LDAP_SUCCESS) {
						Disconnect(ldap);
						return IntPtr.Zero;
					}
				}
			}

			ret = ldap_connect(ldap, IntPtr.Zero);
			if (ret != LDAP_SUCCESS) {
				Disconnect(ldap);
				return IntPtr.Zero;
			}

			return ldap;
		}

		/// <summary>
		/// Opens a connection and binds with Negotiate using the current process identity. Returns
		/// IntPtr.Zero and unbinds if the bind fails.
		/// </summary>
		public static IntPtr Connect(string server, int port, bool bUseSSL) {
			int ret = LDAP_SUCCESS;
			IntPtr ldap = InitConnect(server, port, bUseSSL, out ret);
			if (ldap == IntPtr.Zero)
				return IntPtr.Zero;

			// No DN or credential is passed, so the server sees the caller's own logon.
			ret = ldap_bind_s(ldap, IntPtr.Zero, IntPtr.Zero, LDAP.LDAP_AUTH_NEGOTIATE);

			
			if (ret != LDAP_SUCCESS) {
				Disconnect(ldap);
				return IntPtr.Zero;
			}

			return ldap;
		}

		/// <summary>
		/// Returns a connected but unbound handle. Its operations run with whatever access the
		/// server grants unauthenticated clients.
		/// </summary>
		public static IntPtr ConnectAnonymous(string server, int port, bool bUseSSL) {
			int retOut;
			IntPtr ldap = InitConnect(server, port, bUseSSL, out retOut);
			if (ldap == IntPtr.Zero)
				return IntPtr.Zero;
			return ldap;
		}

		/// <summary>
		/// Negotiate bind with an explicit user, password and domain. Null arguments throw on the
		/// Length reads before any memory is allocated.
		/// </summary>
		public static IntPtr ConnectADAM(string server, int port, string strUserName, string strPassword, string strDomain, bool bUseSSL) {

			int ret = LDAP_SUCCESS;

			IntPtr ldap = InitConnect(server, port, bUseSSL, out ret);
			if(ldap==IntPtr.Zero) return IntPtr.Zero;

			// The three strings are copied as UTF-16, which is why the Unicode flag is set.
			SEC_WINNT_AUTH_IDENTITY identity = new SEC_WINNT_AUTH_IDENTITY();
			identity.user = Marshal.StringToHGlobalUni(strUserName);
			identity.user_length = strUserName.Length;
			identity.password = Marshal.StringToHGlobalUni(strPassword);
			identity.password_length = strPassword.Length;
			identity.domain = Marshal.StringToHGlobalUni(strDomain);
			identity.domain_length = strDomain.Length;
			identity.flags = SEC_WINNT_AUTH_IDENTITY_UNICODE;

			GCHandle cred = GCHandle.Alloc(identity, GCHandleType.Pinned);
			ret = ldap_bind_s(ldap, IntPtr.Zero, cred.AddrOfPinnedObject(), LDAP.LDAP_AUTH_NEGOTIATE);
			// The identity only has to stay pinned for the synchronous bind, so it is released
			// right after, with the strings it points to.
			cred.Free();
			Marshal.FreeHGlobal(identity.user);
			Marshal.FreeHGlobal(identity.password);
			Marshal.FreeHGlobal(identity.domain);

			if(ret!=LDAP_SUCCESS)
			{
				Disconnect(ldap);
				return IntPtr.Zero;
			}

			return ldap;
		}

		/// <summary>
		/// Uses a simple bind with plain user and password and turns referral chasing off. Unlike
		/// the other Connect methods it does not call ldap_connect first; the bind opens the
		/// connection.
		/// </summary>
		public static IntPtr Connect(string server, int port, bool ssl, string user, string pass) {			
			// The last argument of ldap_sslinit selects SSL (1) or plain (0).
			IntPtr ldap = ldap_sslinit(server, port, (ssl ? 1 : 0));
			if(ldap==IntPtr.Zero) return IntPtr.Zero;

			int ret;

			IntPtr pValue = new IntPtr(LDAP.LDAP_PROTOCOL_VERSION3);
			ret = ldap_set_option(ldap, LDAP.LDAP_OPT_PROTOCOL_VERSION, ref pValue);
			pValue = new IntPtr(0);
			ret = ldap_set_option(ldap, 0x03, ref pValue);			// LDAP_OPT_REFERRALS

			// Same SSL check as InitConnect: read the option and turn it on if it is off.
			if(ssl) {
				pValue = IntPtr.Zero;
				ret = ldap_get_option(ldap, LDAP.LDAP_OPT_SSL, out pValue);
				if(ret!=LDAP_SUCCESS) {
					Disconnect(ldap);
					return IntPtr.Zero;
				}
				if(pValue==IntPtr.Zero) {
					pValue = new IntPtr(1);
					ret = ldap_set_option(ldap, LDAP.LDAP_OPT_SSL, ref pValue);
					if(ret!=LDAP_SUCCESS) {
						Disconnect(ldap);
						return IntPtr.Zero;
					}
				}
			}

			// Try a Simple Bind with LDAP version 3 first
			ret = ldap_simple_bind_s(ldap, user, pass);
			if(ret!=LDAP_SUCCESS) {
				// If that fails retry the Simple Bind with LDAP version 2
				pValue = new IntPtr(LDAP.LDAP_PROTOCOL_VERSION2);
				ret = ldap_set_option(ldap, LDAP.LDAP_OPT_PROTOCOL_VERSION, ref pValue);
				// If the version 2 retry also fails, the handle is unbound and IntPtr.Zero
				// returned.
				ret = ldap_simple_bind_s(ldap, user, pass);
				if(ret!=LDAP_SUCCESS)
				{
					Disconnect(ldap);
					return IntPtr.Zero;
				}
			}

			return ldap;
		}

		/// <summary>
		/// Zero handles are ignored, so this is safe to call on the result of a failed Connect.
		/// </summary>
		public static void Disconnect(IntPtr ldap) {
			if (ldap != IntPtr.Zero) ldap_unbind(ldap);
		}


		/// <summary>
		/// Returns only the first value of the attribute. An absent attribute or any exception
		/// gives "".
		/// </summary>
		public static string GetValue(IntPtr ldap, IntPtr entry, string attribute) {
			try {
				IntPtr data_ptr = ldap_get_single_value(ldap, entry, attribute);
				if(data_ptr==IntPtr.Zero) return "";
				// The value array is char**, so the first pointer read is the first value, e.g.
				// "a" from {"a","b",NULL}.
				string data = Marshal.PtrToStringAnsi(Marshal.ReadIntPtr(data_ptr));
				ldap_value_free(data_ptr);

				return data;
			}
			catch {
				return "";
			}
		}

		/// <summary>
		/// Returns every value of the attribute in server order. An absent attribute or an
		/// exception gives an empty array.
		/// </summary>
		public static string[] GetValues(IntPtr ldap, IntPtr entry, string attribute) {
			try {
				IntPtr data_ptr = ldap_get_multi_value(ldap, entry, attribute);
				if (data_ptr == IntPtr.Zero) return new string[0];

				ArrayList data_list = new ArrayList();
				IntPtr offset = data_ptr;
				// Walks the NULL-terminated pointer array one slot at a time.
				while (Marshal.ReadIntPtr(offset) != IntPtr.Zero) {
					data_list.Add(Marshal.PtrToStringAnsi(Marshal.ReadIntPtr(offset)));
					// Steps by the native pointer size, e.g. the second value sits at offset 8 on
					// 64-bit and 4 on 32-bit.
					offset = new IntPtr(offset.ToInt64() + IntPtr.Size);
				}

				string[] data = new string[data_list.Count];
				for (int i=0;i<data_list.Count;i++) data[i] = (string)data_list[i];

				// Values are copied into managed strings before the native array is released.
				ldap_value_free(data_ptr);

				return data;
			}
			catch { 
				return new string[0];
			}
		}

		/// <summary>
		/// Returns a NULL-terminated berval pointer array for binary attributes. The caller must
		/// release it with FreeBinaryValue.
		/// </summary>
		public static IntPtr GetBinaryValue(IntPtr ldap, IntPtr entry, string attribute) {
			return ldap_get_values_len(ldap, entry, attribute);
		}

		public static void FreeBinaryValue(IntPtr data_pointer) {
			ldap_value_free_len(data_pointer);
		}

		/// <summary>
		/// Search that adds the security-descriptor control, so only the DACL part of a returned
		/// descriptor is requested.
		/// </summary>
		public static IntPtr SearchAD(IntPtr ldap, string szDN, int nScope, string szFilter, string[] oAttributes, bool bAttrsOnly) {
			return Search(ldap, szDN, nScope, szFilter, oAttributes, bAttrsOnly, true);
		}

		/// <summary>
		/// Plain search with no server controls.
		/// </summary>
		public static IntPtr SearchLDAP(IntPtr ldap, string szDN, int nScope, string szFilter, string[] oAttributes, bool bAttrsOnly) {
			return Search(ldap, szDN, nScope, szFilter, oAttributes, bAttrsOnly, false);
		}

		/// <summary>
		/// Returns the result message or IntPtr.Zero on failure. A non-zero result must be released
		/// with Free. Only the plain path passes bAttrsOnly; the AD path always passes 0.
		/// </summary>
		private static IntPtr Search(IntPtr ldap, string szDN, int nScope, string szFilter, string[] oAttributes, bool bAttrsOnly, bool bIsAD) {
			IntPtr pRes = IntPtr.Zero;

			GCHandle[] oHandles = null;
			GCHandle[] oAttrHandles = null;

			IntPtr pAttributes = IntPtr.Zero;
			// A null or empty attribute list leaves pAttributes zero, which asks the server for
			// all attributes.
			if(oAttributes!=null && oAttributes.Length>0) {
				oHandles = new GCHandle[1];

				oAttrHandles = new GCHandle[oAttributes.Length];
				for(int i=0;i<oAttributes.Length;i++) {
					oAttrHandles[i] = GetGCHandle(oAttributes[i]);
				}

				LdapHelper.ARRAY_PTR attrs = new LdapHelper.ARRAY_PTR(oAttrHandles);
				oHandles[0] = GCHandle.Alloc(attrs, GCHandleType.Pinned);
				
				pAttributes = oHandles[0].AddrOfPinnedObject();
			}

			int ret = 0;
			if(bIsAD) {
				// The control is freed right after the call because the synchronous search no
				// longer reads it once it returns.
				LDAPControlHelper helper = new LDAPControlHelper(LDAP_SERVER_SD_FLAGS_OID, DACL_SECURITY_INFORMATION);
				ret = ldap_search_ext_s(ldap, szDN, nScope, szFilter, pAttributes, 0, helper.GetAddrOfArray(), IntPtr.Zero, IntPtr.Zero, 0, out pRes);
				helper.Free();
			}
			else {
				ret = ldap_search_s(ldap, szDN, nScope, szFilter, pAttributes, (bAttrsOnly?1:0), out pRes);
			}

			// Attribute names and the pointer array stay pinned only for the synchronous call.
			FreeHandles(oHandles);
			FreeHandles(oAttrHandles);
			
			// A failed search can still produce a result message, so it is released here rather
			// than returned.
			if (ret!=LDAP_SUCCESS) {
				if(pRes!=IntPtr.Zero) ldap_msgfree(pRes);
				return IntPtr.Zero;
			}

			return pRes;
		}


		/// <summary>
		/// Replaces the attribute with one binary value of nDataLength bytes at pData. The data
		/// stays owned by the caller. Returns true only on LDAP_SUCCESS.
		/// </summary>
		public static bool Modify(IntPtr ldap, string strDN, string strAttribute, IntPtr pData, int nDataLength) {

			BERVAL berval = new BERVAL();
			berval.size = nDataLength;
			berval.data = pData;
			GCHandle hBerval = GCHandle.Alloc(berval, GCHandleType.Pinned);

			ARRAY_PTR vals = new ARRAY_PTR();
			vals.ptr1 = hBerval.AddrOfPinnedObject();
			GCHandle hVals = GCHandle.Alloc(vals, GCHandleType.Pinned);

			GCHandle hAttribute = GetGCHandle(strAttribute);

			LDAPMOD ldapmod = new LDAPMOD();
			ldapmod.vals = hVals.AddrOfPinnedObject();
			// BER marks the values as berval pointers rather than C strings; REPLACE swaps out
			// every existing value.
			ldapmod.operation = LDAP.LDAP_MOD_BER | LDAP.LDAP_MOD_REPLACE;
			ldapmod.attribute = hAttribute.AddrOfPinnedObject();

			GCHandle hLDAPMod = GCHandle.Alloc(ldapmod, GCHandleType.Pinned);
			ARRAY_PTR modList = new ARRAY_PTR();
			modList.ptr1 = hLDAPMod.AddrOfPinnedObject();

			GCHandle hModList = GCHandle.Alloc(modList, GCHandleType.Pinned);

			int ret = 0;

			// An exact, case-sensitive name match sends the DACL-only control, so only the DACL
			// part of the descriptor is written.
			if(strAttribute=="nTSecurityDescriptor") {
				LDAPControlHelper helper = new LDAPControlHelper(LDAP_SERVER_SD_FLAGS_OID, DACL_SECURITY_INFORMATION);
				ret = ldap_modify_ext_s(ldap, strDN, hModList.AddrOfPinnedObject(), helper.GetAddrOfArray(), IntPtr.Zero);
				helper.Free();
			}
			else {
				ret = ldap_modify_s(ldap, strDN, hModList.AddrOfPinnedObject());
			}
			// Everything was pinned only for the synchronous modify, so each handle is released
			// once it returns.
			hModList.Free();

			hAttribute.Free();
			hLDAPMod.Free();
			hVals.Free();
			hBerval.Free();

			return(ret==LDAP_SUCCESS);
		}

		/// <summary>
		/// Returns IntPtr.Zero when the result has no entries.
		/// </summary>
		public static IntPtr GetFirstEntry(IntPtr ldap, IntPtr result) {
			return ldap_first_entry(ldap, result);
		}

		/// <summary>
		/// Pass the previous entry, not the result, to move on; IntPtr.Zero marks the end.
		/// </summary>
		public static IntPtr GetNextEntry(IntPtr ldap, IntPtr result) {
			return ldap_next_entry(ldap, result);
		}

		public static int GetEntryCount(IntPtr ldap, IntPtr result) {
			return ldap_count_entries(ldap, result);
		}

		/// <summary>
		/// Releases a search result; entry pointers read from it are invalid afterwards.
		/// </summary>
		public static void Free(IntPtr result) {
			ldap_msgfree(result);
		}

		/// <summary>
		/// Returns String.Empty when the native call gives no DN. The native copy is freed once it
		/// has been read.
		/// </summary>
		public static string GetDN(IntPtr ldap, IntPtr entry) {
			string strDN = String.Empty;
			IntPtr pDN = ldap_get_dn(ldap, entry);
			if (pDN != IntPtr.Zero) {
				strDN = Marshal.PtrToStringAnsi(pDN);
				ldap_memfree(pDN);
			}

			return strDN;
		}

		/// <summary>
		/// Lists the DNs of the direct children of szDN that match the filter. The AD path also
		/// sends the security-descriptor control. A failed search gives an empty array.
		/// </summary>
		public static string[] GetDNList(IntPtr ldap, string szDN, string filter, bool bIsAD) {

			IntPtr pEntry = IntPtr.Zero;
			ArrayList oDNList = new ArrayList();

			IntPtr pRes = IntPtr.Zero;
			if(bIsAD) {
				pRes = SearchAD(ldap, szDN, LDAP.LDAP_SCOPE_ONELEVEL, filter, null, true);
			}
			else {
				pRes = SearchLDAP(ldap, szDN, LDAP.LDAP_SCOPE_ONELEVEL, filter, null, true);
			}
			if(pRes!=IntPtr.Zero) {
				pEntry = ldap_first_entry(ldap, pRes);
				while (pEntry != IntPtr.Zero) {
					IntPtr pDN = ldap_get_dn(ldap, pEntry);
					if (pDN != IntPtr.Zero) {
						oDNList.Add(Marshal.PtrToStringAnsi(pDN));
						ldap_memfree(pDN);
					}
					pEntry = ldap_next_entry(ldap, pEntry);
				}
			}
			ldap_msgfree(pRes);
			return (string[])oDNList.ToArray(typeof(string));
		}

		/// <summary>
		/// Builds a NULL-terminated LDAPMOD* array in unmanaged memory, e.g. 2 attributes give 3
		/// pointer slots. Each mod's attribute name sits one pointer after the start (the operation
		/// field is padded to pointer alignment), and the value list follows one pointer later.
		/// Release only with FreeLDAPMod.
		/// </summary>
		public static IntPtr AllocLDAPMod(uint mod_op, NameValueCollection attrValues) {
			// Pointer array sized for every attribute plus a terminating zero slot.
			IntPtr pModList = Marshal.AllocHGlobal((attrValues.Count + 1)*IntPtr.Size);
			int i = 0;
			for (; i<attrValues.Count; i++) {
				// Each LDAPMOD is allocated separately, so FreeLDAPMod releases them one by one.
				IntPtr pMod = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(LDAPMOD)));
				Marshal.WriteInt32(pMod, (int)mod_op);
				Marshal.WriteIntPtr((IntPtr)(pMod.ToInt64() + IntPtr.Size), Marshal.StringToHGlobalAnsi(attrValues.GetKey(i)));
				// Each key takes all its values from the collection. A key whose values are null
				// gets a zero list pointer.
				Marshal.WriteIntPtr((IntPtr)(pMod.ToInt64() + IntPtr.Size + IntPtr.Size), AllocList(attrValues.GetValues(i)));
				Marshal.WriteIntPtr((IntPtr)(pModList.ToInt64() + i*IntPtr.Size), pMod);
			}
			// After the loop i equals Count, so this zeros the last slot, e.g. slot 2 for two
			// attributes.
			Marshal.WriteIntPtr((IntPtr)(pModList.ToInt64() + i*IntPtr.Size), IntPtr.Zero);

			return pModList;
		}

		/// <summary>
		/// Walks the list until the zero slot, freeing each name, value list and LDAPMOD. It reads
		/// the same offsets AllocLDAPMod wrote, so both must change together.
		/// </summary>
		public static void FreeLDAPMod(IntPtr pModList) {
			if (pModList == IntPtr.Zero)
				return;

			int i = 0;
			IntPtr pMod = Marshal.ReadIntPtr(pModList);
			while (pMod != IntPtr.Zero) {
				Marshal.FreeHGlobal(Marshal.ReadIntPtr((IntPtr)(pMod.ToInt64() + IntPtr.Size)));
				LdapHelper.FreeList(Marshal.ReadIntPtr((IntPtr)(pMod.ToInt64() + IntPtr.Size + IntPtr.Size)));
				Marshal.FreeHGlobal(pMod);
				i++;
				pMod = Marshal.ReadIntPtr((IntPtr)(pModList.ToInt64() + i*IntPtr.Size));
			}
			Marshal.FreeHGlobal(pModList);
		}

		/// <summary>
		/// Copies strings into a NULL-terminated char* array in unmanaged memory. A null array
		/// gives IntPtr.Zero; an empty one gives a single zero slot.
		/// </summary>
		public static IntPtr AllocList(string[] list) {
			if (list == null)
				return IntPtr.Zero;

			// One extra slot holds the terminator, e.g. {"a","b"} needs 3 slots.
			IntPtr pList = Marshal.AllocHGlobal((list.Length + 1)*IntPtr.Size);
			
			int i = 0;
			for (; i<list.Length; i++) {
				Marshal.WriteIntPtr((IntPtr)(pList.ToInt64() + i*IntPtr.Size), Marshal.StringToHGlobalAnsi(list[i]));
			}
			Marshal.WriteIntPtr((IntPtr)(pList.ToInt64() + i*IntPtr.Size), IntPtr.Zero);

			return pList;
		}

		/// <summary>
		/// Frees each string up to the first zero slot, then the array itself. This matches
		/// AllocList's layout.
		/// </summary>
		public static void FreeList(IntPtr pList) {
			if (pList == IntPtr.Zero)
				return;

			int i = 0;
			IntPtr pListItem = Marshal.ReadIntPtr(pList);
			while (pListItem != IntPtr.Zero) {
				Marshal.FreeHGlobal(pListItem);
				i++;
				pListItem = Marshal.ReadIntPtr((IntPtr)(pList.ToInt64() + i*IntPtr.Size));
			}
			Marshal.FreeHGlobal(pList);
		}

		/// <summary>
		/// Adds a new entry with every name/value pair as an add operation. The mod list is freed
		/// whatever the result. The raw LDAP code is returned, so callers compare it with
		/// LDAP_SUCCESS.
		/// </summary>
		public static int LdapAdd(IntPtr ldap, string strDN, NameValueCollection attrValues) {
			IntPtr pModList = IntPtr.Zero;
			pModList = AllocLDAPMod(LDAP.LDAP_MOD_ADD, attrValues);
			int ret = ldap_add_s(ldap, strDN, pModList);
			FreeLDAPMod(pModList);	
			return ret;
		}

		/// <summary>
		/// Deletes a single entry and returns the raw LDAP status code.
		/// </summary>
		public static int LdapDelete(IntPtr ldap, string strDN) {
			int ret = ldap_delete_s(ldap, strDN);
			return ret;
		}

		/// <summary>
		/// Returns the owner as a DOMAIN\name account string, or null when the entry has no
		/// security descriptor.
		/// </summary>
		public static string AdsGetOwner(DirectoryEntry de) {
			try {
				ActiveDirectorySecurity sd = de.ObjectSecurity;
				if(sd!=null) {
					// Any exception, such as a SID that cannot be mapped to an account name, is
					// caught below and gives null.
					IdentityReference owner = sd.GetOwner(typeof(NTAccount));
					return (owner!=null?owner.Value:null);
				}
			}
			catch {}
			return null;
		}

		#endregion Public Functions

		#region Private Methods

		/// <summary>
		/// Encodes the string in the ANSI code page, as the DN and filter strings passed beside it
		/// are marshalled. A trailing zero byte is added so native code sees a C string, e.g.
		/// "cn" becomes {0x63,0x6E,0x00}. The array is pinned, so the caller owns the handle and
		/// must Free it.
		/// </summary>
		private static GCHandle GetGCHandle(string str) {
			byte[] bytes = System.Text.Encoding.Default.GetBytes(str + '\0');
			return GCHandle.Alloc(bytes, GCHandleType.Pinned);
		}

		/// <summary>
		/// A null array or a handle that is not allocated is skipped, so partly filled arrays can
		/// be passed.
		/// </summary>
		private static void FreeHandles(GCHandle[] handles) {
			if(handles==null) return;
			for(int i=0;i<handles.Length;i++) {
				if(handles[i].IsAllocated) handles[i].Free();
			}
		}

		#endregion Private Methods
	}
}
