/*
 * Checks an SPML request string against the XML schema that matches its root element name. The
 * constructor reads each schema once from resource text. Validate asks GetSchemaForRequest to pick
 * a schema by root name. It then streams the request through a validating XmlReader whose schema
 * set holds that schema plus the shared attributes schema. Roots with no match return without any
 * validation.
 */
using System;
using System.Text;
using System.IO;
using System.Xml.Schema;
using System.Xml;

namespace UPWebService
{
  public class SpmlRequestValidator
  {
    const string SCHEMA_PATH = "UPWebService.XMLSchemas.";
    const string ROOT_ADD = "addRequest";
    const string ROOT_MODIFY = "modifyRequest";
    const string ROOT_DELETE = "deleteRequest";
    /// <summary>
    /// A root named "extendedRequest" is checked against the DeleteUser schema.
    /// </summary>
    const string ROOT_DELETEUSER = "extendedRequest";
    const string ROOT_SEARCH = "searchRequest";
    public const string ROOT_EXTENDEDSEARCH = "extendedSearchRequest";
    public const string ROOT_EXTENDEDSEARCHNEXT = "extendedSearchNextRequest";
    public const string ROOT_EXTENDEDSEARCHPREV = "extendedSearchPrevRequest";
    const string ROOT_CANCELREQUEST = "cancelRequest";
    const string ROOT_STATUSREQUEST = "statusRequest";

    private XmlSchema m_oAddRequest;
    private XmlSchema m_oModifyRequest;
    private XmlSchema m_oDeleteRequest;
    private XmlSchema m_oDeleteUserRequest;
    private XmlSchema m_oSearchRequest;
    private XmlSchema m_oExtendedSearchRequest;
    private XmlSchema m_oExtendedSearchNextRequest;
    private XmlSchema m_oExtendedSearchPrevRequest;
    private XmlSchema m_oCancelRequest;
    private XmlSchema m_oStatusRequest;
    private XmlSchema m_oAttributes;
    /// <summary>
    /// Answers schema references met while validating; built once and shared by every Validate
    /// call.
    /// </summary>
    private EmbeddedXmlResolver m_oXmlResolver;

    public SpmlRequestValidator()
    {
      m_oAddRequest = LoadSchema(Resources.XMLSchemas.AddRequest);
      m_oModifyRequest = LoadSchema(Resources.XMLSchemas.ModifyRequest);
      m_oDeleteRequest = LoadSchema(Resources.XMLSchemas.DeleteRequest);
      m_oDeleteUserRequest = LoadSchema(Resources.XMLSchemas.DeleteUser);
      m_oSearchRequest = LoadSchema(Resources.XMLSchemas.SearchRequest);
      m_oExtendedSearchRequest = LoadSchema(Resources.XMLSchemas.ExtendedSearchRequest);
      m_oExtendedSearchNextRequest = LoadSchema(Resources.XMLSchemas.ExtendedSearchNextRequest);
      m_oExtendedSearchPrevRequest = LoadSchema(Resources.XMLSchemas.ExtendedSearchPrevRequest);
      m_oCancelRequest = LoadSchema(Resources.XMLSchemas.CancelRequest);
      m_oStatusRequest = LoadSchema(Resources.XMLSchemas.StatusRequest);
      m_oAttributes = LoadSchema(Resources.XMLSchemas.Attributes);
      m_oXmlResolver = new EmbeddedXmlResolver();
    }

    public void Validate(string strRequest)
    {
      XmlSchema schemaForRequest = GetSchemaForRequest(strRequest);
      // For example, a root of "fooRequest" matches no constant, so the request is accepted
      // unchecked.
      if (schemaForRequest == null)
        return;

      XmlReaderSettings settings = new XmlReaderSettings();
      settings.ValidationType = ValidationType.Schema;
      // Any include or import a schema makes is served from embedded text instead of being
      // fetched.
      settings.XmlResolver = m_oXmlResolver;
      settings.Schemas.Add(schemaForRequest);
      // The per-request schemas can refer to the attributes schema, so it goes into the same set.
      settings.Schemas.Add(m_oAttributes);
      // No ValidationEventHandler is set, so the first schema violation throws an
      // XmlSchemaValidationException out of Read.
      XmlReader reader = XmlReader.Create(new StringReader(strRequest), settings);

      // Reading to the end is what triggers validation of every node; the loop body needs no work.
      while (reader.Read())
          ;
    }

    private XmlSchema LoadSchema(string strResource)
    {
      StringReader stream = new StringReader(strResource);
      return System.Xml.Schema.XmlSchema.Read(stream, SchemaValidationEventHandler);
    }

    static void SchemaValidationEventHandler(object sender, ValidationEventArgs e)
    {
    }

    private XmlSchema GetSchemaForRequest(string strRequest)
    {
      XmlDocument doc = new XmlDocument();
      doc.XmlResolver = null;
      // Throws XmlException if the request is not well-formed, before any schema is chosen.
      doc.LoadXml(strRequest);
      // Name is the qualified name, so a prefixed root such as "spml:addRequest" matches none of
      // the branches below.
      string strRoot = doc.DocumentElement.Name;

      // Comparisons are ordinal and case-sensitive.
      if (strRoot.Equals(ROOT_ADD))
      {
        return m_oAddRequest;
      }
      else if (strRoot.Equals(ROOT_MODIFY))
      {
        return m_oModifyRequest;
      }
      else if (strRoot.Equals(ROOT_DELETE))
      {
        return m_oDeleteRequest;
      }
      else if (strRoot.Equals(ROOT_DELETEUSER))
      {
        return m_oDeleteUserRequest;
      }
      else if (strRoot.Equals(ROOT_SEARCH))
      {
        return m_oSearchRequest;
      }
      else if (strRoot.Equals(ROOT_EXTENDEDSEARCH))
      {
        return m_oExtendedSearchRequest;
      }
      else if (strRoot.Equals(ROOT_EXTENDEDSEARCHNEXT))
      {
        return m_oExtendedSearchNextRequest;
      }
      else if (strRoot.Equals(ROOT_EXTENDEDSEARCHPREV))
      {
        return m_oExtendedSearchPrevRequest;
      }
      else if (strRoot.Equals(ROOT_CANCELREQUEST))
      {
        return m_oCancelRequest;
      }
      else if (strRoot.Equals(ROOT_STATUSREQUEST))
      {
        return m_oStatusRequest;
      }
      else
      {
        return null;
      }
    }

    private class EmbeddedXmlResolver : XmlResolver
    {
      public override System.Net.ICredentials Credentials
      {
        set { }
      }

      public override object GetEntity(Uri absoluteUri, string role, Type ofObjectToReturn)
      {
        // Returns the attributes schema whatever URI, role or type is asked for, as a new UTF-8
        // stream on each call.
        return new MemoryStream(Encoding.UTF8.GetBytes(Resources.XMLSchemas.Attributes));
      }
    }
  }
}
