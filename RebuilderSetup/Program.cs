/*
 * Installs or removes a registry subkey of service settings, depending on the first command-line
 * argument. On install, Main opens a writable machine-wide parent key and creates the subkey. It
 * stores an account name read through WMI from an application pool, a user name read from a local
 * report server's data source, and a fixed port. Any exception, including a missing parent key,
 * ends the process with exit code 1; success returns 0.
 */
using System;
using System.IO;
using System.Xml;
using Microsoft.Win32;
using System.Net;


namespace RebuilderSetup
{
    class Program
    {
        static int Main(string[] args)
        {
            try
            {
                // Only an exact "/U" as the first argument uninstalls; no arguments or any other
                // value installs.
                bool install = args.Length == 0 || args[0] != "/U";
                RegistryKey agileKey = GetAgileKey();
                if (install)
                {
                    RegistryKey key = agileKey.CreateSubKey("RebuilderService");
                    key.SetValue("AccessAccount", GetAccountName());
                    key.SetValue("ReaderAccount", GetReaderName());
                    key.SetValue("PortNumber", "8080");
                    key.Close();
                }
                else
                {
                    // DeleteSubKey throws when the subkey is absent, so uninstalling twice returns
                    // 1.
                    agileKey.DeleteSubKey("RebuilderService");
                }
                agileKey.Close();

                return 0;
            }
            catch
            {
                return 1;
            }
        }

        private static string GetReaderName()
        {
            XmlDocument xmlDocument = new XmlDocument();
            HttpWebRequest request = (HttpWebRequest) WebRequest.Create(@"http://localhost/ReportServer?%2fTfsReportDS&rs:Command=GetDataSourceContents");
            // Authenticates with the Windows credentials of the running process.
            request.UseDefaultCredentials = true;
            using (HttpWebResponse response = (HttpWebResponse) request.GetResponse())
            {
                xmlDocument.Load(response.GetResponseStream());
            }
            // Reads the first UserName element anywhere in the response; if there is none, the
            // indexer yields null and InnerText throws.
            return xmlDocument.DocumentElement.GetElementsByTagName("UserName")[0].InnerText;
        }

        private static string GetAccountName()
        {
            // Get the TFS IIS user account to use as the build sevice account
            System.Management.ManagementScope scope = new System.Management.ManagementScope(@"root\MicrosoftIISv2");
            System.Management.ManagementPath path
                = new System.Management.ManagementPath("IIsApplicationPoolSetting.Name='W3SVC/AppPools/TFS AppPool'");
            scope.Connect();
            System.Management.ManagementObject objFetch
                = new System.Management.ManagementObject(scope, path, null);
            // The "as" cast yields null for a missing or non-string value, and SetValue in Main
            // then throws.
            return objFetch["WAMUsername"] as String;
        }

        private static RegistryKey GetAgileKey()
        {
            RegistryKey registryKey = Registry.LocalMachine;
            // Passing true opens the key writable, which CreateSubKey and DeleteSubKey need; a
            // missing key returns null.
            return registryKey.OpenSubKey(@"SOFTWARE\Fendetra\Agile Software Development with Scrum", true);
        }
    }
}
