/*
 * Runs an extended search over one of three catalogs (users, applications or the event log) and
 * renders the results as XML. ParseNameAttribute must run first: it loads the request, records the
 * root element name and fills the catalog, filter and option lists, where each entry is a
 * Hashtable of named attributes plus the node text. ProcessRequest dispatches on the catalog to
 * fill one result field, and CreateXmlResponseSuccess dispatches the same way to turn that field
 * into result entries. Options decide whether user logons and instructions are preloaded and
 * emitted.
 */
using System;
using System.Xml;
using System.Xml.XPath;
using System.Collections;
using System.Text;
using System.IO;
using Dorvinor.Provisioning.EventLog;
using Dorvinor.Provisioning.Resources;
using Dorvinor.Provisioning.Storage;

namespace UPWebService
{

	public class ProcessMessageExtSearch : ProcessMessageBase
	{	
		const string APPLICATION_OBJECT_NAME  = "userFromSearch";
		
		/// <summary>
		/// Hides the base TYPE, so Type reports EventType.Unknown for this command.
		/// </summary>
		new private static Dorvinor.Provisioning.EventLog.EventType TYPE = Dorvinor.Provisioning.EventLog.EventType.Unknown;

		/// <summary>
		/// Each list holds one Hashtable per matched XML node, keyed by the requested attribute
		/// names plus NAME_VALUE for the node text; filters carry criteria and operator, and
		/// options carry name.
		/// </summary>
		ArrayList arFilter;
		ArrayList arOption;
		ArrayList arCatalog;
		
		/// <summary>
		/// Results set by the catalog-specific ProcessRequest helpers and read by the matching
		/// response builder.
		/// </summary>
		IUserCollection userFromSearch = null;
		ApplicationCollection appFromSearch = null;
		LogItemCollection logItemsFromSearch = null;
	
		/// <summary>
		/// Text of the first catalog element. It stays empty until ParseNameAttribute runs, and an
		/// empty value falls to the default case of both dispatch switches, which throws.
		/// </summary>
		string strCatalog;
	
		public ProcessMessageExtSearch() : base()
		{
			arFilter = new ArrayList();
			arOption = new ArrayList();
			arCatalog = new ArrayList();
			
			strCatalog = String.Empty;
		}

		public ProcessMessageExtSearch(string strCommand, string strGuid) : 
			base(strCommand, strGuid)
		{
			arFilter = new ArrayList();
			arOption = new ArrayList();
			arCatalog = new ArrayList();
			
			strCatalog = String.Empty;
		}

		/// <summary>
		/// Drops everything up to and including the first unescaped comma, skipping the character
		/// after each backslash. For example, "cn=a\,b,ou=x" passes the escaped comma at index 5,
		/// stops at the comma at index 7 and returns "ou=x"; a path with no unescaped comma comes
		/// back unchanged.
		/// </summary>
		string MoveUpPath(string strPath)
		{
			int iDone = -1;
			char curChar;
			for (int i=0; i < strPath.Length; i++)
			{
				curChar = strPath[i];
				if (curChar.CompareTo('\\') == 0)
				{			// if a backslash, skip the next character even if it's a comma
					i++;	
					continue;
				}
				else if (curChar.CompareTo(',') == 0)
				{
					iDone = i + 1;
					break;
				}
			}

			if (iDone > -1)
			{
				return strPath.Substring(iDone);
			}
			else
			{
				return strPath;
			}
		}

		/// <summary>
		/// Selects nodes with the XPath in strPath and appends one Hashtable per node to arList,
		/// holding each attribute named in strArr plus the node text under NAME_VALUE. Expressions
		/// that do not return a node set add nothing.
		/// </summary>
		void GetAttributeArray(XmlDocument xmlDoc, string strPath, string[] strArr, ArrayList arList)
		{
			string strAttr = "";
			string strAttr2 = "";
			try
			{
				XPathNavigator navPath = xmlDoc.CreateNavigator();
				XPathExpression expr = navPath.Compile(strPath);
				if (expr.ReturnType == XPathResultType.Error)
				{
					// This exception is caught by the handler below and rewrapped, so callers see
					// the "XmlDoc problem" exception with it as the inner exception.
					throw new MalformedException("PathExpression Error:" + strRoot + ":" + strPath, GetMalformedDescription(""));
				}
				else if (expr.ReturnType == XPathResultType.NodeSet)
				{
					XPathNodeIterator xpIter = navPath.Select(expr);
					while (xpIter.MoveNext())
					{
						Hashtable ht = new Hashtable();
						if (strArr != null)
						{
							for (int i=0; i<strArr.Length; i++)
							{
								strAttr = strArr[i];
								// An absent attribute comes back as an empty string, so every
								// requested key is present in the table.
								strAttr2 = xpIter.Current.GetAttribute(strAttr, String.Empty);
								// A name repeated in strArr is rejected rather than silently
								// overwritten.
								if (ht.ContainsKey(strAttr))
								{
									throw new MalformedException("Duplicate attribute name:" + strRoot + ":" + strAttr, GetMalformedDescription(""));
								}
								ht.Add(strAttr, strAttr2);
							}
						}
						strAttr = xpIter.Current.Value;
						// NAME_VALUE is added after the attributes, so a requested attribute with
						// that same name makes Add throw, and the handler below wraps that
						// exception.
						ht.Add(NAME_VALUE, strAttr);
						arList.Add(ht);
					}
				}
			}
			catch (Exception e)
			{
				throw new MalformedException("XmlDoc problem:" + strRoot, GetMalformedDescription(""), e);
			}
		}

		/// <summary>
		/// Parses the request XML into strRoot, strCatalog, arFilter and arOption. The lists are
		/// appended to, never reset, so on a second call the earlier entries remain and the first
		/// catalog still wins.
		/// </summary>
		public override void ParseNameAttribute(string strRequest)
		{

			string[] saFilterAttrs = new string [2];
			saFilterAttrs[0] = NAME_CRITERIA;
			saFilterAttrs[1] = NAME_OPERATOR;
			string[] saOptionAttrs = new string [1];
			saOptionAttrs[0] = NAME_NAME;

			string strCatalogPath = "*/catalog";
			string strFilterPath = "*/*/filter";
			string strOptionPath = "*/*/option";

			XmlDocument xmlDoc = new XmlDocument();
			xmlDoc.LoadXml(strRequest);

			strRoot = xmlDoc.DocumentElement.Name;

			GetAttributeArray(xmlDoc,strCatalogPath,null,arCatalog);
			// Only the first catalog node is used. Its table holds just NAME_VALUE, so its single
			// value is the catalog text. With no catalog element arCatalog is empty and this
			// indexing throws.
			ArrayList arValue = new ArrayList(((Hashtable)arCatalog[0]).Values);
			
			this.strCatalog = (string)arValue[0];

			GetAttributeArray(xmlDoc,strFilterPath,saFilterAttrs,arFilter);
			GetAttributeArray(xmlDoc,strOptionPath,saOptionAttrs,arOption);
		}


		public override void CheckRequest()
		{
		
		}

		/// <summary>
		/// Returns whether the first option whose table contains optionName among its values has
		/// text equal to OPTION_TRUE. The match is on any stored value, either the name attribute
		/// or the text. A missing option gives false.
		/// </summary>
		bool GetRetOption(string optionName)
		{
			bool blnOption = false;
			foreach( Hashtable htOption in arOption )
			{
				if (htOption.ContainsValue(optionName))
				{
					blnOption = ((string)htOption[NAME_VALUE]).Equals(OPTION_TRUE);
					break;
				}
			}
			return blnOption;
		}

		/// <summary>
		/// Writes one result entry per found user with its id attribute, optionally followed by an
		/// application subentries block for its logons and an instruction subentries block for its
		/// instructions, each subentry holding its own attributes element.
		/// </summary>
		void CreateXmlResponseSuccessUsers(XmlDocument xmlDoc, XmlNode xmlNode)
		{
			// Stored strings may end in NUL padding; TrimEnd with this array strips it before the
			// text goes into XML.
			char[] padChar = {'\0'};

			bool returnLogons = GetRetOption(OPTION_RETURNLOGONS);
			bool returnInstructions = GetRetOption(OPTION_RETURNINSTRUCTIONS);
		
			XmlNode node = xmlNode;
			for(int i=0, iCount = userFromSearch.Count; i < iCount; i++) 
			{ 
				XmlElement resultEntryElem = xmlDoc.CreateElement(RESP_RESULTENTRY);
				xmlNode = node.AppendChild(resultEntryElem);
				
				XmlNode resultEntryNode = xmlNode;
				resultEntryElem = xmlDoc.CreateElement(RESP_ATTRIBUTES);
				XmlNode attributesNode = xmlNode.AppendChild(resultEntryElem);

				// Create the UserId element.
				resultEntryElem = xmlDoc.CreateElement(RESP_ATTRIBUTE);
				resultEntryElem.SetAttribute(NAME_NAME, RESP_ID);
				resultEntryElem.InnerText = userFromSearch[i].UserId;
				xmlNode = attributesNode.AppendChild(resultEntryElem);

				if (returnLogons)
				{
					resultEntryElem = xmlDoc.CreateElement(RESP_SUBENTRIES);
					resultEntryElem.SetAttribute(NAME_TYPE, RESP_APPLICATION);
					xmlNode = resultEntryNode.AppendChild(resultEntryElem);

					XmlNode subentriesNode = xmlNode;
					SSODataCollection tempCollection = userFromSearch[i].Logons;	// logon collection
					// Logons are emitted ordered by the application name key.
					tempCollection.Sort("_APP_NAME");
					foreach (SSOData objSSOData in tempCollection)
					{
						resultEntryElem = xmlDoc.CreateElement(RESP_SUBENTRY);
						xmlNode = subentriesNode.AppendChild(resultEntryElem);

						resultEntryElem = xmlDoc.CreateElement(RESP_ATTRIBUTES);
						attributesNode = xmlNode.AppendChild(resultEntryElem);

						// Create the UID element.
						resultEntryElem = xmlDoc.CreateElement(RESP_ATTRIBUTE);
						resultEntryElem.SetAttribute(NAME_NAME, RESP_ID);
						resultEntryElem.InnerText = objSSOData.GetString(KEYS.UID).TrimEnd(padChar);
						xmlNode = attributesNode.AppendChild(resultEntryElem);

						// Create the Application Name element.
						resultEntryElem = xmlDoc.CreateElement(RESP_ATTRIBUTE);
						resultEntryElem.SetAttribute(NAME_NAME, NAME_NAME);
						resultEntryElem.InnerText = objSSOData.GetString("_APP_NAME").TrimEnd(padChar);
						xmlNode = attributesNode.AppendChild(resultEntryElem);


						// Last-used and modified dates are written only when the stored buffer is
						// non-empty, converted by GetDateFromSystemTimeBuf; otherwise the
						// attribute is omitted.
						byte[] val = objSSOData.GetBytes(KEY_LASTUSED);
						if (val.Length != 0)
						{
							resultEntryElem = xmlDoc.CreateElement(RESP_ATTRIBUTE);
							resultEntryElem.SetAttribute(NAME_NAME, RESP_LASTUSEDDATE);
							resultEntryElem.InnerText = GetDateFromSystemTimeBuf(val);
							xmlNode = attributesNode.AppendChild(resultEntryElem);
						}
						val = objSSOData.GetBytes(KEY_MODIFIED);
						if (val.Length != 0)
						{
							resultEntryElem = xmlDoc.CreateElement(RESP_ATTRIBUTE);
							resultEntryElem.SetAttribute(NAME_NAME, RESP_MODIFIEDDATE);
							resultEntryElem.InnerText = GetDateFromSystemTimeBuf(val);
							xmlNode = attributesNode.AppendChild(resultEntryElem);
						}
					}
				}
				xmlNode = resultEntryNode;
				// Instructions
				if (returnInstructions)
				{
					resultEntryElem = xmlDoc.CreateElement(RESP_SUBENTRIES);
					resultEntryElem.SetAttribute(NAME_TYPE, RESP_INSTRUCTION);
			
					xmlNode = resultEntryNode.AppendChild(resultEntryElem);
					XmlNode subentriesNode = xmlNode;
					
					SSODataCollection tempCollection = userFromSearch[i].Instructions;
					// Instructions are emitted in the order of the PM_SORT_DATE key.
					tempCollection.Sort("PM_SORT_DATE");
					foreach (SSOData objSSOData in tempCollection)
					{
						resultEntryElem = xmlDoc.CreateElement(RESP_SUBENTRY);
						xmlNode =  subentriesNode.AppendChild(resultEntryElem);

						resultEntryElem = xmlDoc.CreateElement(RESP_ATTRIBUTES);
						attributesNode = xmlNode.AppendChild(resultEntryElem);

						// Create the UID element.
						resultEntryElem = xmlDoc.CreateElement(RESP_ATTRIBUTE);
						resultEntryElem.SetAttribute(NAME_NAME, RESP_ID);
						resultEntryElem.InnerText = objSSOData.GetString(KEYS.UID).TrimEnd(padChar);
						xmlNode = attributesNode.AppendChild(resultEntryElem);
							
						// instruction type
						resultEntryElem = xmlDoc.CreateElement(RESP_ATTRIBUTE);
						resultEntryElem.SetAttribute(NAME_NAME, RESP_INSTRUCTIONTYPE);
						resultEntryElem.InnerText = objSSOData.GetString(KEY_INSTRUCTION_TYPE).TrimEnd(padChar);
						xmlNode = attributesNode.AppendChild(resultEntryElem);

						// instruction status
						resultEntryElem = xmlDoc.CreateElement(RESP_ATTRIBUTE);
						resultEntryElem.SetAttribute(NAME_NAME, RESP_STATUS);
						resultEntryElem.InnerText = objSSOData.GetString(KEY_STATUS).TrimEnd(padChar);
						xmlNode = attributesNode.AppendChild(resultEntryElem);
			
						// application name
						resultEntryElem = xmlDoc.CreateElement(RESP_ATTRIBUTE);
						resultEntryElem.SetAttribute(NAME_NAME, RESP_APPLICATIONNAME);
						resultEntryElem.InnerText = objSSOData.GetString(NAME_CONFIGKEY).TrimEnd(padChar);
						xmlNode = attributesNode.AppendChild(resultEntryElem);
						
						// instruction creation date
						resultEntryElem = xmlDoc.CreateElement(RESP_ATTRIBUTE);
						resultEntryElem.SetAttribute(NAME_NAME, RESP_CREATEDATE);
						resultEntryElem.InnerText = objSSOData.GetString("CREATIONTIME").TrimEnd(padChar);
						xmlNode = attributesNode.AppendChild(resultEntryElem);

						// instruction execute date
						resultEntryElem = xmlDoc.CreateElement(RESP_ATTRIBUTE);
						resultEntryElem.SetAttribute(NAME_NAME, RESP_EXECUTEDATE);
						resultEntryElem.InnerText = objSSOData.GetString("EXECUTIONTIME").TrimEnd(padChar);
						xmlNode = attributesNode.AppendChild(resultEntryElem);

						// instruction creator
						resultEntryElem = xmlDoc.CreateElement(RESP_ATTRIBUTE);
						resultEntryElem.SetAttribute(NAME_NAME, "provisioningAgent");
						resultEntryElem.InnerText = objSSOData.GetString(KEY_PROVISIONINGAGENT).TrimEnd(padChar);
						xmlNode = attributesNode.AppendChild(resultEntryElem);
					}
				}
			}
		}

		/// <summary>
		/// Writes one result entry per application with its name as the id and each capability flag
		/// rendered as OPTION_TRUE or OPTION_FALSE, plus the pass key type as its ToString text.
		/// </summary>
		void CreateXmlResponseSuccessApplications(XmlDocument xmlDoc, XmlNode xmlNode)
		{
			XmlNode node = xmlNode;
			for(int i=0, iCount = appFromSearch.Count; i < iCount; i++) 
			{ 
				Application application = appFromSearch[i];

				XmlElement resultEntryElem = xmlDoc.CreateElement(RESP_RESULTENTRY);
				xmlNode = node.AppendChild(resultEntryElem);
				
				resultEntryElem = xmlDoc.CreateElement(RESP_ATTRIBUTES);
				XmlNode attributesNode = xmlNode.AppendChild(resultEntryElem);

				// Create the ID element.
				resultEntryElem = xmlDoc.CreateElement(RESP_ATTRIBUTE);
				resultEntryElem.SetAttribute(NAME_NAME, RESP_ID);
				resultEntryElem.InnerText = application.Name;
				xmlNode = attributesNode.AppendChild(resultEntryElem);

				resultEntryElem = xmlDoc.CreateElement(RESP_ATTRIBUTE);
				resultEntryElem.SetAttribute(NAME_NAME, RESP_HASUSERID);
				resultEntryElem.InnerText = application.HasUserId ? OPTION_TRUE : OPTION_FALSE;
				xmlNode = attributesNode.AppendChild(resultEntryElem);

				resultEntryElem = xmlDoc.CreateElement(RESP_ATTRIBUTE);
				resultEntryElem.SetAttribute(NAME_NAME, RESP_HASPASSWORD);
				resultEntryElem.InnerText = application.HasPassword ? OPTION_TRUE : OPTION_FALSE;
				xmlNode = attributesNode.AppendChild(resultEntryElem);

				resultEntryElem = xmlDoc.CreateElement(RESP_ATTRIBUTE);
				resultEntryElem.SetAttribute(NAME_NAME, RESP_HASTHIRDFIELD);
				resultEntryElem.InnerText = application.HasThirdField ? OPTION_TRUE : OPTION_FALSE;
				xmlNode = attributesNode.AppendChild(resultEntryElem);

				resultEntryElem = xmlDoc.CreateElement(RESP_ATTRIBUTE);
				resultEntryElem.SetAttribute(NAME_NAME, RESP_HASFOURTHFIELD);
				resultEntryElem.InnerText = application.HasFourthField ? OPTION_TRUE : OPTION_FALSE;
				xmlNode = attributesNode.AppendChild(resultEntryElem);

				resultEntryElem = xmlDoc.CreateElement(RESP_ATTRIBUTE);
				resultEntryElem.SetAttribute(NAME_NAME, RESP_ISSECURID);
				resultEntryElem.InnerText = application.IsSecurID ? OPTION_TRUE : OPTION_FALSE;
				xmlNode = attributesNode.AppendChild(resultEntryElem);

				resultEntryElem = xmlDoc.CreateElement(RESP_ATTRIBUTE);
				resultEntryElem.SetAttribute(NAME_NAME, RESP_PASSKEYTYPE);
				resultEntryElem.InnerText = application.PassKeyType.ToString();
				xmlNode = attributesNode.AppendChild(resultEntryElem);
			}
		}

		/// <summary>
		/// Writes one result entry per log item with seven attributes: timestamp, numeric event
		/// type, provisioned user, application name, execute date, provisioning agent and command
		/// Guid. Every attribute is present even when Info or its fields are missing.
		/// </summary>
		void CreateXmlResponseSuccessEventLog(XmlDocument xmlDoc, XmlNode rootNode)
		{
			foreach (LogItem item in this.logItemsFromSearch)
			{
				XmlElement resultEntryElem = xmlDoc.CreateElement(RESP_RESULTENTRY);
				rootNode.AppendChild(resultEntryElem);
				
				XmlNode attributesNode = xmlDoc.CreateElement(RESP_ATTRIBUTES);
				resultEntryElem.AppendChild(attributesNode);

				XmlElement elem;

				// The format appends a literal Z to the text; no time zone conversion is made
				// here.
				elem = CreateElement(xmlDoc, RESP_ATTRIBUTE, NAME_NAME, RESP_TIMESTAMP, item.TimeStamp.ToString("yyyy'-'MM'-'dd HH':'mm':'ss.fff'Z'"));
				attributesNode.AppendChild(elem);

				elem = this.CreateElement(xmlDoc, RESP_ATTRIBUTE, NAME_NAME, "eventType", ((int)item.EventType).ToString());
				attributesNode.AppendChild(elem);
				// A missing Info or a null field produces empty text instead of omitting the
				// attribute.
				if (item.Info != null && item.Info.User != null)
				{
					elem = this.CreateElement(xmlDoc, RESP_ATTRIBUTE, NAME_NAME, RESP_PROVISIONEDUSER, item.Info.User);
				}
				else
				{
					elem = this.CreateElement(xmlDoc, RESP_ATTRIBUTE, NAME_NAME, RESP_PROVISIONEDUSER, "");
				}
				attributesNode.AppendChild(elem);
				if (item.Info != null && item.Info.Application != null)
				{
					elem = this.CreateElement(xmlDoc, RESP_ATTRIBUTE, NAME_NAME, RESP_APPLICATIONNAME, item.Info.Application);
				}
				else
				{
					elem = this.CreateElement(xmlDoc, RESP_ATTRIBUTE, NAME_NAME, RESP_APPLICATIONNAME, "");
				}
				attributesNode.AppendChild(elem);

				// An execute date equal to VALUE.NO_DATE and a missing Info both render
				// VALUE.NO_DATE in the same format.
				if (item.Info != null && item.Info.ExecuteDate != VALUE.NO_DATE)
				{
					elem = this.CreateElement(xmlDoc, RESP_ATTRIBUTE, NAME_NAME, RESP_EXECUTEDATE, item.Info.ExecuteDate.ToString("yyyy'-'MM'-'dd HH':'mm':'ss.fff'Z'"));
				}
				else
				{
					elem = this.CreateElement(xmlDoc, RESP_ATTRIBUTE, NAME_NAME, RESP_EXECUTEDATE, VALUE.NO_DATE.ToString("yyyy'-'MM'-'dd HH':'mm':'ss.fff'Z'"));
				}
				attributesNode.AppendChild(elem);

				if (item.Info != null && item.Info.ProvisioningAgent != null)
				{
					elem = this.CreateElement(xmlDoc, RESP_ATTRIBUTE, NAME_NAME, "provisioningAgent", item.Info.ProvisioningAgent);
				}
				else
				{
					elem = this.CreateElement(xmlDoc, RESP_ATTRIBUTE, NAME_NAME, "provisioningAgent", "");
				}
				attributesNode.AppendChild(elem);

				if (item.Info != null && item.Info.CommandGuid != null)
				{
					elem = this.CreateElement(xmlDoc, RESP_ATTRIBUTE, NAME_NAME, RESP_ID, item.Info.CommandGuid);
				}
				else
				{
					elem = this.CreateElement(xmlDoc, RESP_ATTRIBUTE, NAME_NAME, RESP_ID, "");
				}
				attributesNode.AppendChild(elem);
			}
		}
		/// <summary>
		/// Convenience form for a single attribute, wrapped into one-element arrays.
		/// </summary>
		private XmlElement CreateElement(XmlDocument doc, string name, string attribNames, string attribValues, string innerText)
		{
			return CreateElement(doc, name, new string[] { attribNames }, new string[] { attribValues }, innerText);
		}

		/// <summary>
		/// Builds an element whose attributes are paired by index from the two arrays, which must
		/// have equal lengths, and then sets its text.
		/// </summary>
		private XmlElement CreateElement(XmlDocument doc, string name, string[] attribNames, string[] attribValues, string innerText)
		{
			if (attribNames.Length != attribValues.Length)
				throw new ArgumentException();

			XmlElement element = doc.CreateElement(name);
			for (int i = 0; i < attribNames.Length; i++)
			{
				element.SetAttribute(attribNames[i], attribValues[i]);
			}
			element.InnerText = innerText;
			return element;
		}

		/// <summary>
		/// Builds the results document for the catalog that ProcessRequest searched and throws
		/// MalformedException for an unknown catalog. The XML is captured as a string before the
		/// document and the user results are released.
		/// </summary>
		public override string CreateXmlResponseSuccess(string strRespMsg)
		{
			string strRetValue = string.Empty;
			XmlNode xmlNode;
			
			XmlDocument xmlDoc = CreateXmlDoc();
			XmlElement rootElement = xmlDoc.CreateElement(RESP_EXTSEARCHRESULTS);

			xmlNode = xmlDoc.AppendChild(rootElement);
			switch (strCatalog)
			{
				case CATALOG_USERS:
					CreateXmlResponseSuccessUsers(xmlDoc, xmlNode);
					break;
				case CATALOG_APPLICATIONS:
					CreateXmlResponseSuccessApplications(xmlDoc, xmlNode);
					break;
				case CATALOG_EVENTLOG:
					CreateXmlResponseSuccessEventLog(xmlDoc, xmlNode);
					break;
				default:
					throw new MalformedException("Unknown catalog: " + this.strCommand + ":" + this.strCatalog, GetMalformedDescription(""));
			}
			strRetValue = xmlDoc.OuterXml;


			// GC.GetTotalMemory(true) waits for the forced collection to finish, so memory from
			// the emptied document is reclaimed before returning.
			xmlDoc.RemoveAll();
		
			//send the cleanup to the system and garbage collector
			System.GC.Collect();
			System.GC.GetTotalMemory(true);

			// Release the users found, against memory leaks
			if (userFromSearch != null)
			{
				userFromSearch.Clear();
				userFromSearch.Dispose();
				userFromSearch = null;

				//send the cleanup to the system and garbage collector
				System.GC.Collect();
				System.GC.GetTotalMemory(true);
			}
			return strRetValue;

		}
		
		/// <summary>
		/// Error form: the same root element holding a single error message element with strRespMsg
		/// as its text.
		/// </summary>
		public override string CreateXmlResponseError(string strRespMsg)
		{
			XmlNode xmlNode;
			
			XmlDocument xmlDoc = CreateXmlDoc();
			XmlElement rootElement = xmlDoc.CreateElement(RESP_EXTSEARCHRESULTS);


			xmlNode = xmlDoc.AppendChild(rootElement);
			XmlElement resultEntryElem = xmlDoc.CreateElement(RESP_ERRORMESSAGE);
			resultEntryElem.InnerText = strRespMsg;
			xmlNode = xmlNode.AppendChild(resultEntryElem);

			return xmlDoc.InnerXml;

			
		}
		
		/// <summary>
		/// Builds search criteria from the filters and runs the user search, storing the result in
		/// userFromSearch.
		/// </summary>
		void ProcessRequestUsers(IStorage iStor)
		{
			// Next and previous requests run no new search, so the response is built from whatever
			// userFromSearch currently holds.
			if (strRoot.Equals("extendedSearchNextRequest"))
			{
				return;
			}
			else if (strRoot.Equals("extendedSearchPrevRequest"))
			{
				return;
			}
			else if (strRoot.Equals("extendedSearchRequest"))
			{
				userFromSearch = null;
			}
			int iCountUserProp = 0;
			int iCountLogons = 0;			
			SearchOptions searchOption = SearchOptions.None;

			bool returnLogons = false;
			bool returnInstructions = false;

			// Each option adds its preload flag to searchOption, and the two combine when both are
			// set.
			returnLogons = GetRetOption(OPTION_RETURNLOGONS);
			if (returnLogons)
				searchOption = SearchOptions.PreloadLogons;
			returnInstructions = GetRetOption(OPTION_RETURNINSTRUCTIONS);
			if (returnInstructions)
			{
				// Adds PreloadInstructions while keeping PreloadLogons if it was set.
				if (searchOption == SearchOptions.PreloadLogons)
					searchOption = SearchOptions.PreloadLogons | SearchOptions.PreloadInstructions;
				else
					searchOption = SearchOptions.PreloadInstructions;
			}
			
			SearchCriteria[] srchCriteria;

			// With no filters, a single default SearchByUserId criterion is passed.
			if (arFilter.Count == 0)
			{
				srchCriteria = new SearchByUserId[1];
				srchCriteria[0] = new SearchByUserId();
			}
			else
			{
				//set up in a couple of loops because I need to count all user properties and logons
				//ahead of time, can't put them in userList as I'll walk through it

				//count all user properties - each one is a seperate criteria
				foreach(Hashtable htFilter in arFilter)
				{
					// Filters whose criteria are neither user id nor logon are counted here as
					// neither, and they are skipped below.
					if (  ((string)htFilter[NAME_CRITERIA]).Equals(NAME_USERID) )
					{
						iCountUserProp = iCountUserProp + 1;
					}
					if (  ((string)htFilter[NAME_CRITERIA]).Equals(NAME_LOGON) )
					{
						iCountLogons = iCountLogons + 1;
					}
				}

				SearchByLogons searchByLogons = null;
				string[] arSSOValues = null;
				if (iCountLogons != 0)
				{
					// All logon filters share one extra slot, taken by a single SearchByLogons
					// criterion.
					iCountUserProp = iCountUserProp + 1;
					searchByLogons = new SearchByLogons();
					arSSOValues = new string[iCountLogons];
				}

				//create the full search criteria array
				srchCriteria = new SearchCriteria[iCountUserProp];
				
				//make the actual list of user props
				iCountUserProp = 0;
				// The counters are reset and reused as write positions into srchCriteria and
				// arSSOValues.
				iCountLogons = 0;

				foreach(Hashtable htFilter in arFilter)
				{
					if (  ((string)htFilter[NAME_CRITERIA]).Equals(NAME_USERID) )
					{
						SearchByUserId searchByUserId = new SearchByUserId();
						searchByUserId.UserId = (string)htFilter[NAME_VALUE];
						searchByUserId.SubstringMatch = false;
						// Only the substring operator enables substring matching; any other
						// operator, including an absent one that reads as empty, gives an exact
						// match.
						if (  ((string)htFilter[NAME_OPERATOR]).Equals(NAME_SUBSTRING) )
						{
							searchByUserId.SubstringMatch = true;
						}

						srchCriteria[iCountUserProp] = searchByUserId;
						iCountUserProp = iCountUserProp + 1;
					}
					if (searchByLogons != null)
					{
						if (  ((string)htFilter[NAME_CRITERIA]).Equals(NAME_LOGON) )
						{
							arSSOValues[iCountLogons] = (string)htFilter[NAME_VALUE];
							iCountLogons = iCountLogons + 1;
						}
					}
				}

				// do logons
				if (searchByLogons != null)
				{
					searchByLogons.Applications = arSSOValues;

					// The logon criterion goes last. For example, filters userId A, logon X,
					// userId B, logon Y give [ByUserId A, ByUserId B, ByLogons {X, Y}].
					srchCriteria[iCountUserProp] = searchByLogons;
				}
			}

			// If every filter has some other criteria, srchCriteria has length 0 here.
			userFromSearch = iStor.Search(srchCriteria, searchOption);
		}

		/// <summary>
		/// Lists applications, scoped to a user's agent when a user id filter is present, and then
		/// keeps only the applications named by applicationName filters.
		/// </summary>
		void ProcessRequestApp(IStorage iStor)
		{
			int iCount = 0;

			string userId = null;
			string agent = null;
			
			if (arFilter.Count != 0 )
			{
				// find the userid, remove it from arFilter, find agent

				int i;
				for (i=0; i < arFilter.Count; i++)
				{
					Hashtable ht = (Hashtable)arFilter[i];
					if (((string) ht[NAME_CRITERIA]).Equals(NAME_USERID))
					{
						userId = (string) ht[NAME_VALUE];
						// The agent is the user's root path with its first component removed by
						// MoveUpPath.
						agent = iStor.GetUserRoot(userId);
						agent = MoveUpPath(agent);
						break;
					}
				}
				// The consumed user id filter is removed so that the remaining filters can be
				// tested alone.
				if (i < arFilter.Count)
				{
					arFilter.RemoveAt(i);
				}
			}

			ApplicationCollection appList;
			if (agent == null)
			{
				appList = iStor.GetApplicationList();
			}
			else
			{
				appList = iStor.GetApplicationList(agent, userId);
			}
			// With no other filters, the whole list becomes the result and any previous result is
			// cleared first.
			if (arFilter.Count == 0)
			{
				if (appFromSearch != null)
					appFromSearch.Clear();

				appFromSearch = appList;
				appList = null;
				return;
			}
			else
			{
				// rest of filters
				if (appFromSearch != null)
					appFromSearch.Clear();

				appFromSearch = new ApplicationCollection();
				iCount = appList.Count;
				for(int i=0; i < iCount; i++) 
				{ 
					Application application = appList[i];

					// An application is kept when its name equals the value of an applicationName
					// filter. It is added once per matching filter, and filters with other
					// criteria are ignored.
					foreach(Hashtable htFilter in arFilter)
					{
						if (  ((string)htFilter[NAME_CRITERIA]).Equals(RESP_APPLICATIONNAME) )
						{
							string appName = (string)htFilter[NAME_VALUE];

							if (application.Name.Equals(appName))
								appFromSearch.Add(application);
						}
					}				
				}
				appList.Clear();
				appList = null;
			}
		}	
	
		/// <summary>
		/// Reads start date, end date and event type filters and searches the event log with the
		/// criteria they produce.
		/// </summary>
		void ProcessRequestEventLog(IStorage iStor)
		{
			DateTime startDate = VALUE.NO_DATE;
			DateTime endDate = VALUE.NO_DATE;
			int eventType = 0;
			foreach (Hashtable ht in this.arFilter)
			{
				// Dates must match the format exactly, and a parse failure propagates to the
				// caller.
				if ((string)ht[NAME_CRITERIA] == CRITERIA_START_DATE)
				{
					// yyyy'-'MM'-'dd HH':'mm':'ss.fff'Z'
					startDate = DateTime.ParseExact((string)ht[NAME_VALUE],"yyyy'-'MM'-'dd HH':'mm':'ss.fff'Z'", null);
				}
				else if ((string)ht[NAME_CRITERIA] == CRITERIA_END_DATE)
				{
					endDate = DateTime.ParseExact((string)ht[NAME_VALUE],"yyyy'-'MM'-'dd HH':'mm':'ss.fff'Z'", null);
				}
				else if ((string)ht[NAME_CRITERIA] == "eventType")
				{
					try
					{
						// An unparsable event type is ignored, leaving the previous value, which
						// is 0 unless an earlier filter set it.
						eventType = int.Parse(ht[NAME_VALUE].ToString());
					}
					catch{}
				}
			}
			SearchEventCriteriaCollection criteria = new SearchEventCriteriaCollection();
			// The range is added when either bound is set; an unset bound is passed as
			// VALUE.NO_DATE.
			if (startDate != VALUE.NO_DATE || endDate != VALUE.NO_DATE)
			{
				criteria.Add(new SearchEventByDateRange(startDate, endDate));
			}
			// An event type of 0 means no type filter is added, so with no filters the search gets
			// an empty criteria collection.
			if (eventType != 0)
			{
				criteria.Add(new SearchEventByType(eventType));
			}
			this.logItemsFromSearch = Dorvinor.Provisioning.EventLog.EventLogger.Create().Search(criteria);
		}
		/// <summary>
		/// Dispatches on strCatalog to the matching search helper, which must agree with the cases
		/// in CreateXmlResponseSuccess.
		/// </summary>
		public override void ProcessRequest(IStorage iStor)
		{
			switch (strCatalog)
			{
				case CATALOG_USERS:
					ProcessRequestUsers(iStor);
					break;
				case CATALOG_APPLICATIONS:
					ProcessRequestApp(iStor);
					break;
				case CATALOG_EVENTLOG:
					ProcessRequestEventLog(iStor);
					break;
				default:
					throw new MalformedException("Unknown catalog: " + this.strCommand + ":" + this.strCatalog, GetMalformedDescription(""));
			}
		}

		public override EventType Type
		{
			get
			{
				return TYPE;
			}
		}
	}
}
