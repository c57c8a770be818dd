/*
 * Shared xUnit collection fixture for all the tests. The static constructor points Mono's registry
 * and the accounts file at test locations. The instance constructor runs start.sh start once for
 * the collection, and Dispose stops the stack and deletes the whole state folder. Run drives
 * start.sh with the fixed ports in its environment, and Call posts a SOAP envelope carrying a
 * UsernameToken, turning faults into SoapFault. Settings writes registry values inside this
 * process, and parallel runs are off for the assembly because every test shares one stack and one
 * registry.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dorvinor.Tests
{
    /// <summary>
    /// Starts the service with everything it uses (start.sh) on test ports once for all tests, and
    /// points this process's registry at a folder of its own.
    /// </summary>
    public class Stack : IDisposable
    {
        /// <summary>
        /// Test ports, passed to start.sh and used by Call and by the tests.
        /// </summary>
        public const int WebPort = 18080, LdapPort = 13890, SqlPort = 14331;
        public static readonly string Root = FindRoot();
        public static readonly string State = Path.Combine(Path.GetTempPath(), "dorvinor-tests");

        static Stack()
        {
            // Runs before any Stack member is used, so Mono's registry reads from the test folder
            // under State.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(State, "registry-tests"));
            Environment.SetEnvironmentVariable("DORVINOR_ACCOUNTS", Path.Combine(Root, "stubs/accounts.txt"));
        }

        public Stack()
        {
            Run("start");
        }

        public void Dispose()
        {
            Run("stop");
            // The recursive delete removes both the stack's state and the test registry kept under
            // State.
            Directory.Delete(State, true);
        }

        public static void Run(params string[] args)
        {
            // The arguments are joined with spaces and not quoted, so no argument may contain a
            // space.
            var psi = new ProcessStartInfo("bash", Path.Combine(Root, "start.sh") + " " + string.Join(" ", args))
            { UseShellExecute = false, RedirectStandardOutput = true };
            // start.sh empties its state folder; this process's registry stays beside it.
            psi.EnvironmentVariables["STATE"] = Path.Combine(State, "stack");
            psi.EnvironmentVariables["PORT"] = WebPort.ToString();
            psi.EnvironmentVariables["LDAP_PORT"] = LdapPort.ToString();
            psi.EnvironmentVariables["SQL_PORT"] = SqlPort.ToString();
            using (var p = Process.Start(psi))
            {
                // Reads the output to its end before WaitForExit, so the script cannot stall on a
                // full output pipe.
                p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                // The message uses args[0], so Run needs at least one argument.
                Assert.True(p.ExitCode == 0, "start.sh " + args[0] + " failed");
            }
        }

        static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Climbs parent folders until one holds Dorvinor.sln; trimming the trailing slash
            // makes each step move up one level.
            while (!File.Exists(Path.Combine(dir, "Dorvinor.sln")))
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }

        /// <summary>Calls a web method over HTTP as a SOAP client does, with a UsernameToken; returns the string result.</summary>
        public static string Call(string method, string request, string user = "uid=admin", string password = "AdminPass1")
        {
            // GetStatus takes its argument as strParam, and every other method takes strRequest.
            string param = method == "GetStatus" ? "strParam" : "strRequest";
            // User, password and request are XML-escaped, so the request XML travels as text
            // inside the parameter element.
            string body = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\">"
                + "<soap:Header><wsse:Security soap:mustUnderstand=\"1\" xmlns:wsse=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd\"><wsse:UsernameToken>"
                + "<wsse:Username>" + SecurityElementEscape(user) + "</wsse:Username><wsse:Password Type=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-username-token-profile-1.0#PasswordText\">"
                + SecurityElementEscape(password) + "</wsse:Password></wsse:UsernameToken></wsse:Security></soap:Header><soap:Body>"
                + "<" + method + " xmlns=\"http://dorvinor.com/UP/\"><" + param + ">" + SecurityElementEscape(request) + "</" + param + "></" + method + ">"
                + "</soap:Body></soap:Envelope>";
            var req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + WebPort + "/UPWebService/UserProvisioning.asmx");
            req.Method = "POST";
            req.ContentType = "text/xml; charset=utf-8";
            req.Headers["SOAPAction"] = "\"http://dorvinor.com/UP/" + method + "\"";
            // The timeout is 120000 ms, that is, two minutes.
            req.Timeout = 120000;
            byte[] data = Encoding.UTF8.GetBytes(body);
            using (var s = req.GetRequestStream()) s.Write(data, 0, data.Length);
            string reply;
            // A 500 fault makes GetResponse throw WebException, and the catch below reads the
            // fault body instead.
            try
            {
                using (var resp = req.GetResponse()) reply = new StreamReader(resp.GetResponseStream()).ReadToEnd();
            }
            catch (WebException e) when (e.Response != null)
            {
                // A fault answers 500; its response is closed too, or the connection stays taken.
                using (var resp = e.Response) reply = new StreamReader(resp.GetResponseStream()).ReadToEnd();
            }
            var doc = new XmlDocument();
            try { doc.LoadXml(reply); }
            catch (XmlException) { throw new Exception(reply); }
            // Matched by local name, so any envelope prefix works.
            XmlNode fault = doc.SelectSingleNode("//*[local-name()='Fault']/faultstring");
            if (fault != null)
                throw new SoapFault(fault.InnerText);
            // The result element is the method name plus Result, for example GetStatusResult.
            return doc.SelectSingleNode("//*[local-name()='" + method + "Result']").InnerText;
        }

        /// <summary>Writes settings (path, value, path, value, ...) into this process's registry, as SetSettings does.</summary>
        public static void Settings(params string[] pathsAndValues)
        {
            // Built first for the same reason as in the SettingsTests constructor.
            new UPWebService.PMUsernameTokenManager();
            var values = new Dorvinor.Provisioning.Resources.RegistryValueCollection();
            // Reads the arguments in path and value pairs, so an odd count throws on the last
            // path.
            for (int i = 0; i < pathsAndValues.Length; i += 2)
                values.Add(new Dorvinor.Provisioning.Resources.RegistryValue(pathsAndValues[i], pathsAndValues[i + 1]));
            Dorvinor.Provisioning.Resources.RegistryNodeCollection.Instance.SetMachineValues(values);
        }

        static string SecurityElementEscape(string s) { return System.Security.SecurityElement.Escape(s); }
    }

    /// <summary>
    /// Carries the faultstring text as its message.
    /// </summary>
    public class SoapFault : Exception { public SoapFault(string m) : base(m) { } }

    /// <summary>
    /// Every class marked Collection("Stack") shares this one Stack instance.
    /// </summary>
    [CollectionDefinition("Stack")]
    public class StackCollection : ICollectionFixture<Stack> { }
}
