/*
 * Resolves localized strings from keys of the form "Resource~Name". On first use, Init builds a
 * shared table that maps each resource-set name to a ResourceManager over the executing assembly.
 * GetString splits the key on '~' and picks the manager by the first part and the entry by the
 * second. It then turns literal backslash-n and backslash-t sequences into real newline and tab
 * characters.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Resources;
using System.Runtime.CompilerServices;

using static Dorvinor.Provisioning.Resources.LocalizedStrings;

namespace Dorvinor.Provisioning.Resources
{
	public class LocalizationManager
	{
		private static Hashtable _resources;

		public static string GetString(string szKey)
		{
			return GetString(szKey, CultureInfo.CurrentCulture);
		}

		public static string GetString(string szKey, CultureInfo oCulture)
		{
			Init();

			string[] split = szKey.Split( '~' );
			// The key must contain '~' and its first part must be a registered name; for example
			// "Logon~Title" selects the Logon manager and the entry "Title".
			ResourceManager rm = (ResourceManager) _resources[ split[ 0 ] ];
			string szString = rm.GetString(split[1]);

			// A registered set that lacks the entry is reported with the full key, not just the
			// entry name.
			if(szString == null) 
			{
				throw new MissingFieldException (szKey);
			}

			// Stored text holds two-character escape sequences, so they are converted here after
			// lookup.
			szString = szString.Replace("\\n", "\n");
			szString = szString.Replace("\\t", "\t");

			return szString;
		}

		/// <summary>
		/// Synchronized on a static method locks on the type, so concurrent first calls build the
		/// table only once.
		/// </summary>
		[MethodImpl(MethodImplOptions.Synchronized)]
		private static void Init()
		{
			if(_resources == null)
			{
				_resources = new Hashtable();
				AddResource(typeof(AdminFrame), "AdminFrame");
				AddResource(typeof(AddLogon), "AddLogon");
				AddResource(typeof(AddNewUser), "AddNewUser");
				AddResource(typeof(AdvancedDelete), "AdvancedDelete");
				AddResource(typeof(EditUser), "EditUser");
				AddResource(typeof(LocalizedStrings.EventLog), "EventLog");
				AddResource(typeof(EventLogSettings), "EventLogSettings");
				AddResource(typeof(FindUsers), "FindUsers");
				AddResource(typeof(Logon), "Logon");
				AddResource(typeof(ModifyLogon), "ModifyLogon");
				AddResource(typeof(Overview), "Overview");
				AddResource(typeof(Report), "Report");
				AddResource(typeof(LocalizedStrings.Storage), "Storage");
				AddResource(typeof(WebService), "WebService");
				AddResource(typeof(WebServiceAccount), "WebServiceAccount");
			}
		}

		private static void AddResource(Type oResource, string szResource)
		{
			ResourceManager rm = new ResourceManager("Resources.Strings." + szResource, Assembly.GetExecutingAssembly());
			// Hashtable.Add throws on a repeated name, so each name may be registered only once.
			_resources.Add(szResource, rm);
		}

	}
}
