/*
 * Calls each web method of the provisioning service the way a SOAP client would. Static helpers
 * build SPML-style request XML as plain strings, Stack.Call sends it, and Reply, Result and Guid
 * read the answer with XPath. Add queues an add instruction and returns its provisioningGuid,
 * while Instruction finds a queued instruction through an extended user search. Tests that change
 * users or settings undo the change in finally blocks, because the "Stack" collection shares one
 * service across all tests. Other test classes reuse Settings to configure the service.
 */
using System;
using System.Xml;
using Xunit;

namespace Dorvinor.Tests
{
    /// <summary>005: each web method as a SOAP client calls it, against the stand-in directory.</summary>
    [Collection("Stack")]
    public class ServiceTests
    {
        /// <summary>
        /// The result attribute value of every successful reply; failures carry other values such
        /// as customError, malformedRequest or canceled.
        /// </summary>
        const string Success = "urn:oasis:names:tc:SPML:1:0#success";

        /// <summary>
        /// Arguments come in name, value pairs, and an odd count throws on the last pair. Values
        /// are inserted without escaping, so a value may itself be XML markup, as Settings relies
        /// on. For example, Attrs("a", "1") yields the objectclass attr followed by &lt;attr
        /// name="a"&gt;&lt;value&gt;1&lt;/value&gt;&lt;/attr&gt;.
        /// </summary>
        public static string Attrs(params string[] namesAndValues)
        {
            string attrs = "<attr name=\"objectclass\"><value>urn.oasis.names.tc:SPML:1:0#GenericString</value></attr>";
            for (int i = 0; i < namesAndValues.Length; i += 2)
                attrs += "<attr name=\"" + namesAndValues[i] + "\"><value>" + namesAndValues[i + 1] + "</value></attr>";
            return "<attributes>" + attrs + "</attributes>";
        }

        /// <summary>
        /// The five common attributes come first and the extra field pairs follow. The same time is
        /// used as both the creation and the execution time.
        /// </summary>
        public static string Credential(string root, string user, string application, string time, params string[] fields)
        {
            string[] common = { "provisioningAgent", "Tests", "ssoUserId", user, "applicationId", application, "creationTime", time, "executionTime", time };
            string[] all = new string[common.Length + fields.Length];
            common.CopyTo(all, 0);
            fields.CopyTo(all, common.Length);
            return "<" + root + ">" + Attrs(all) + "</" + root + ">";
        }

        /// <summary>
        /// The operationID is the fixed URN prefix with the operation name appended. A
        /// requestIdentifier is written only when requestId is given, which status and cancel
        /// requests use to name the instruction's guid.
        /// </summary>
        public static string Operation(string root, string operation, string user, string requestId = null, string time = "2030-01-01 00:00:00.000Z")
        {
            return "<" + root + "><providerIdentifier providerIDType=\"urn:oasis:names:tc:SPML:1:0#OID\"><providerID></providerID></providerIdentifier>"
                + "<operationIdentifier operationIDType=\"urn:oasis:names:tc:SPML:1:0#URN\"><operationID>urn:dorvinor.com.SSOProvisioning.ops." + operation + "</operationID></operationIdentifier>"
                + (requestId == null ? "" : "<requestIdentifier requestIDType=\"urn:oasis:names:tc:SPML:1:0#GenericString\"><requestID>" + requestId + "</requestID></requestIdentifier>")
                + Attrs("provisioningAgent", "Tests", "ssoUserId", user, "creationTime", time, "executionTime", time) + "</" + root + ">";
        }

        /// <summary>
        /// Each path, value pair becomes a RegistryValue element, and the whole list travels as the
        /// single registryData attribute's value.
        /// </summary>
        public static string Settings(params string[] pathsAndValues)
        {
            string values = "";
            for (int i = 0; i < pathsAndValues.Length; i += 2)
                values += "<RegistryValue path=\"" + pathsAndValues[i] + "\">" + pathsAndValues[i + 1] + "</RegistryValue>";
            return "<setSettingRequest>" + Attrs("provisioningAgent", "Tests", "registryData", "<RegistryValues>" + values + "</RegistryValues>") + "</setSettingRequest>";
        }

        /// <summary>
        /// The options markup is appended verbatim after the filters and is empty by default.
        /// </summary>
        public static string Search(string catalog, string filters, string options = "")
        {
            return "<extendedSearchRequest><catalog>" + catalog + "</catalog><filters>" + filters + "</filters>" + options + "</extendedSearchRequest>";
        }

        public static XmlDocument Reply(string xml)
        {
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            return doc;
        }

        /// <summary>
        /// Reads the first result attribute anywhere in the reply; a reply without one makes
        /// SelectSingleNode return null, and reading Value then throws.
        /// </summary>
        public static string Result(string xml) { return Reply(xml).SelectSingleNode("//@result").Value; }

        public static string Guid(string xml) { return Reply(xml).SelectSingleNode("//attr[@name='provisioningGuid']/value").InnerText; }

        /// <summary>
        /// Returns the attributes node of the instruction whose id equals the guid, or null once
        /// that instruction is gone, which the cancel test checks.
        /// </summary>
        static XmlNode Instruction(string user, string guid)
        {
            string reply = Stack.Call("ExtSearch", Search("Users", "<filter criteria=\"userId\" operator=\"equal\">" + user + "</filter>",
                "<options><option name=\"returnLogons\">true</option><option name=\"returnInstructions\">true</option></options>"));
            return Reply(reply).SelectSingleNode("//subEntries[@type='instruction']/subEntry[attributes/attribute[@name='id']='" + guid + "']/attributes");
        }

        public static string Add(string user, string time = "2030-01-01 00:00:00.000Z")
        {
            // Always adds a Payroll credential with user id user + "01". The whole reply is the
            // assertion message, so a failure shows the service's error text.
            string reply = Stack.Call("AddCredential", Credential("addRequest", user, "Payroll", time, "userId", user + "01", "password", "Pw1!"));
            Assert.True(Result(reply) == Success, reply);
            return Guid(reply);
        }

        [Fact]
        public void AddModifyAndDeleteCredentialQueueInstructions()
        {
            string add = Add("jdoe");
            try
            {
                XmlNode instruction = Instruction("jdoe", add);
                Assert.Equal("ADD", instruction.SelectSingleNode("attribute[@name='instructionType']").InnerText);
                Assert.Equal("Payroll", instruction.SelectSingleNode("attribute[@name='applicationName']").InnerText);

                // Without a logon for the application, a modify must carry all of its fields.
                string partial = Stack.Call("ModifyCredential", Credential("modifyRequest", "jdoe", "Payroll", "2030-01-01 00:00:00.000Z", "password", "Pw2!"));
                Assert.NotEqual(Success, Result(partial));
                // The pre-existing user already has a Payroll logon, so a modify that carries only
                // the password is accepted for that user.
                string modify = Stack.Call("ModifyCredential", Credential("modifyRequest", "jsmith", "Payroll", "2030-01-01 00:00:00.000Z", "password", "Pw2!"));
                Assert.Equal(Success, Result(modify));
                Assert.Equal("MODIFY", Instruction("jsmith", Guid(modify)).SelectSingleNode("attribute[@name='instructionType']").InnerText);
                // Cancelled straight away, so the pre-existing user keeps no queued instruction
                // that could affect later tests.
                Stack.Call("CancelRequest", Operation("cancelRequest", "cancelRequest", "jsmith", Guid(modify)));

                // A delete request carries no credential fields, only the common attributes.
                string delete = Stack.Call("DeleteCredential", Credential("deleteRequest", "jdoe", "Payroll", "2030-01-01 00:00:00.000Z"));
                Assert.Equal(Success, Result(delete));
                Assert.Equal("DELETE", Instruction("jdoe", Guid(delete)).SelectSingleNode("attribute[@name='instructionType']").InnerText);
            }
            finally
            {
                // DeleteUser takes an extendedRequest with the delete operation. The search
                // afterward shows that no resultEntry for the user remains.
                Assert.Equal(Success, Result(Stack.Call("DeleteUser", Operation("extendedRequest", "delete", "jdoe"))));
            }
            Assert.Null(Reply(Stack.Call("ExtSearch", Search("Users", "<filter criteria=\"userId\" operator=\"equal\">jdoe</filter>"))).SelectSingleNode("//resultEntry"));
        }

        [Fact]
        public void StatusAndCancelOfAQueuedInstruction()
        {
            string guid = Add("jdoe");
            try
            {
                // Status and cancel both use a cancelRequest root, with the guid as the requestID.
                string status = Stack.Call("StatusRequest", Operation("cancelRequest", "cancelRequest", "jdoe", guid));
                Assert.Equal("PENDING", Reply(status).SelectSingleNode("//attr[@name='InstructionState']/value").InnerText);
                string cancel = Stack.Call("CancelRequest", Operation("cancelRequest", "cancelRequest", "jdoe", guid));
                // A cancel answers with the canceled result, not with success.
                Assert.Contains("result=\"urn:oasis:names:tc:SPML:1:0#canceled\"", cancel);
                Assert.Null(Instruction("jdoe", guid));
                // After the cancel, a status request for the same guid reports noSuchRequest.
                Assert.Contains("noSuchRequest", Stack.Call("StatusRequest", Operation("cancelRequest", "cancelRequest", "jdoe", guid)));
            }
            finally
            {
                Stack.Call("DeleteUser", Operation("extendedRequest", "delete", "jdoe"));
            }
        }

        [Fact]
        public void ApplicationsAndUsersAreFound()
        {
            XmlDocument apps = Reply(Stack.Call("ExtSearch", Search("Applications", "<filter criteria=\"applicationName\" operator=\"equal\">Intranet</filter>")));
            // Reads hasThirdField from the result entry whose id is Intranet.
            Assert.Equal("true", apps.SelectSingleNode("//resultEntry[attributes/attribute[@name='id']='Intranet']//attribute[@name='hasThirdField']").InnerText);
            XmlDocument users = Reply(Stack.Call("ExtSearch", Search("Users", "<filter criteria=\"userId\" operator=\"substring\">smi</filter>",
                "<options><option name=\"returnLogons\">true</option></options>")));
            // The id of a logon sub-entry is the logon's user id, not the application name.
            Assert.Equal("jsmith01", users.SelectSingleNode("//subEntries[@type='application']//attribute[@name='id']").InnerText);
        }

        [Fact]
        public void SchemaAndSettingsAreServedAndStoredWithoutPasswords()
        {
            // The schema reply holds the registry XML as the text of the registryXml attribute.
            Assert.Contains("<RegName>StorageType</RegName>", Reply(Stack.Call("GetSchema", "<getSchemaRequest/>")).SelectSingleNode("//attr[@name='registryXml']/value").InnerText);
            const string user = @"Storage\SunOne\UserName";
            // Stores a bind user name together with its password.
            Assert.Equal(Success, Result(Stack.Call("SetSettings", Settings(user, "uid=admin,ou=Users,dc=dorvinor,dc=test", @"Storage\SunOne\UserPass", "AdminPass1"))));
            try
            {
                string settings = Reply(Stack.Call("GetSettings", "<getSettingRequest/>")).SelectSingleNode("//attr[@name='registryData']/value").InnerText;
                Assert.Contains("uid=admin,ou=Users,dc=dorvinor,dc=test", settings);
                // The stored settings come back with neither the password entry's name nor its
                // value.
                Assert.DoesNotContain("UserPass", settings);
                Assert.DoesNotContain("AdminPass1", settings);
            }
            finally
            {
                // Clears both values again, so later tests see no bind user set.
                Stack.Call("SetSettings", Settings(user, "", @"Storage\SunOne\UserPass", ""));
            }
            // Values of another storage type, or storage values beside the event log's, are refused.
            Assert.NotEqual(Success, Result(Stack.Call("SetSettings", Settings(@"Storage\SunOne\UseCO", "0", @"Storage\IBM\UseCO", "0"))));
            // A write that mixes event-log and storage values is refused as a whole.
            Assert.NotEqual(Success, Result(Stack.Call("SetSettings", Settings(@"EventLog\Server", "127.0.0.1," + Stack.SqlPort, @"Storage\SunOne\Server", "127.0.0.1:1"))));
            // After the refused writes, the service still answers GetStatus, sent with an empty
            // body, with success.
            Assert.Equal(Success, Result(Stack.Call("GetStatus", "")));
        }

        [Fact]
        public void WrongPasswordGetsAFault()
        {
            // The last two arguments of Stack.Call are the logon credentials; a wrong password
            // raises a SoapFault instead of returning an error reply.
            Assert.Throws<SoapFault>(() => Stack.Call("GetStatus", "", "uid=admin", "wrong"));
        }

        [Fact]
        public void InvalidAndIncompleteRequestsAreRefused()
        {
            // An unknown element fails schema validation, and the reply is a customError that
            // names the exception type.
            string invalid = Stack.Call("AddCredential", "<addRequest><attributes><bogus/></attributes></addRequest>");
            Assert.Equal("urn:oasis:names:tc:SPML:1:0#customError", Result(invalid));
            Assert.Contains("XmlSchemaValidationException", invalid);
            // A schema-valid request that lacks ssoUserId is a malformedRequest, and the reply
            // names the missing attribute.
            string incomplete = Stack.Call("CancelRequest", "<cancelRequest>" + Attrs() + "</cancelRequest>");
            Assert.Equal("urn:oasis:names:tc:SPML:1:0#malformedRequest", Result(incomplete));
            Assert.Contains("ssoUserId", incomplete);
        }

        [Fact]
        public void ApplicationWithoutTheRightIsRefused()
        {
            // Turning on both RoleGroup and UseCO enables rights checks. The Intranet right lacks
            // the delete bit (see StorageTests), so deleting an Intranet credential is refused as
            // not authorized.
            Assert.Equal(Success, Result(Stack.Call("SetSettings", Settings(@"Storage\SunOne\RoleGroup", "1", @"Storage\SunOne\UseCO", "1"))));
            try
            {
                string reply = Stack.Call("DeleteCredential", Credential("deleteRequest", "jsmith", "Intranet", "2030-01-01 00:00:00.000Z"));
                Assert.Equal("urn:oasis:names:tc:SPML:1:0#customError", Result(reply));
                Assert.Contains("not authorized", reply);
            }
            finally
            {
                // Both switches are set back to 0 even when an assertion fails.
                Stack.Call("SetSettings", Settings(@"Storage\SunOne\RoleGroup", "0", @"Storage\SunOne\UseCO", "0"));
            }
        }
    }
}
