using System;
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Diagnostics;
using Microsoft.Win32;
using System.IO;
using System.Windows.Forms;

/// <summary>
/// WebService to manage the rebuilding of the TFS warehouse by
/// calling the setupwarehouse utility in the context of the
/// aspnet @machine account.
/// </summary>
[WebService(Namespace = "http://rebuilderservice.fendetra.com/")]
[WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
public class RebuilderService : System.Web.Services.WebService {

    /// <summary>
    /// Per-request copies, refilled by CheckRegistryEntries. Run state lives in Application so it
    /// outlasts each request's service instance.
    /// </summary>
    private string access;
    private string reader;

    private Process Process
    {
        get { return Application["Process"] as Process; }
        set { Application["Process"] = value; }
    }

    private bool UpdatedOk
    {
        get { return Application["UpdatedOk"] != null && (bool)Application["UpdatedOk"]; }
        set { Application["UpdatedOk"] = value; }
    }
    
    /// <summary>
    /// Unboxes directly, so it may be read only after StartRebuild has set it. GetStatus relies on
    /// its Process null check short-circuiting first.
    /// </summary>
    private bool CouldNotBlock
    {
        get { return (bool)Application["CouldNotBlock"]; }
        set { Application["CouldNotBlock"] = value; }
    }
    
    private bool WaitingToBlock
    {
        get { return (bool)Application["WaitingToBlock"]; }
        set { Application["WaitingToBlock"] = value; }
    }

    /// <summary>
    /// Start the rebuilding of the warehouse, 0=ok, 1=failed, 2=bad/missing registry entries
    /// </summary>
    /// <returns>Integer indicating the status of the attempt, 0=ok, 1=failed, 2=bad/missing registry entries</returns>
    [WebMethod(Description="Start the rebuilding of the warehouse, 0=ok, 1=failed, 2=bad/missing registry entries")]
    public int Start()
    {
        using (EventLog log = OpenLog())
        {
            try
            {
                // A run still in progress skips the start block and ends at "Rebuild not started"
                // with 1.
                bool ok = Process != null && !Process.HasExited;

                if (!ok)
                {
                    // Registry values are checked before any process is started, so bad values
                    // give 2 and nothing runs.
                    ok = CheckRegistryEntries();
                    if(!ok)
                    {
                        log.WriteEntry("Bad or missing Registry entries");
                        return 2;
                    }

                    log.WriteEntry("Attempting to Start Rebuild, access = " + access + ", reader = " + reader + ".");
                    if (Process != null)
                    {
                        // The previous, already exited process is released before being replaced.
                        Process.Dispose();
                    }
                    Process = StartRebuild();

                    return 0;
                }
            }
            catch(Exception e)
            {
                log.WriteEntry( "Exception caught: " + e.Message );
            }

            log.WriteEntry("Rebuild not started");

            return 1;              
        }
    }
    
    private EventLog OpenLog()
    {
        EventLog log = new EventLog();
            
        if (!EventLog.SourceExists("RebuilderSource"))
        {
            EventLog.CreateEventSource("RebuilderSource", "RebuilderLog");
        }
        
        log.Source = "RebuilderSource";
        log.Log = "RebuilderLog";
      
        return log;
    }

    /// <summary>
    /// Get the rebuilding status
    /// </summary>
    /// <returns>String containing the rebuilding status, "Rebuilding", "Waiting to block", "Successful rebuild", "Rebuild failed"</returns>
    [WebMethod(Description="Get the rebuilding status")]
    public string GetStatus()
    {
        // A finished process, or "Could not block" in its output, means the result is read from
        // UpdatedOk.
        if(Process == null || Process.HasExited || CouldNotBlock)
        {
            return UpdatedOk ? "Successful rebuild" : "Rebuild failed";
        }
        else
        {
            return WaitingToBlock ? "Waiting to block" : "Rebuilding";
        }
    }
    
    /// <summary>
    /// Get the account name used as the Access account for SetupWarehouse
    /// </summary>
    /// <returns>String containing the account used as the Access account</returns>
    [WebMethod(Description="Get the account name used as the Access account for SetupWarehouse")]
    public string GetAccessAccount()
    {
        // Re-reads the registry; the values are returned even when they fail the check.
        CheckRegistryEntries();
        return access;
    }
    
    /// <summary>
    /// Get the account name used as the Reader account for SetupWarehouse
    /// </summary>
    /// <returns>String containing the account used as the Reader account</returns>
    [WebMethod(Description="Get the account name used as the Reader account for SetupWarehouse")]
    public string GetReaderAccount()
    {
        CheckRegistryEntries();
        return reader;
    }
    
    /// <summary>
    /// Set the account name used as the Access account for SetupWarehouse
    /// </summary>
    /// <returns>Boolean indicating success in setting the account name used as the Access account</returns>
    [WebMethod(Description="Set the account name used as the Access account for SetupWarehouse")]
    public bool SetAccessAccount(string value)
    {
        return SetRegistryValue("AccessAccount", value);       
    }
    
    /// <summary>
    /// Set the account name used as the Reader account for SetupWarehouse
    /// </summary>
    /// <returns>Boolean indicating success in setting the account name used as the Reader account</returns>
    [WebMethod(Description="Set the account name used as the Reader account for SetupWarehouse")]
    public bool SetReaderAccount(string value)
    {
        return SetRegistryValue("ReaderAccount", value);        
    }

    private Process StartRebuild()
    {
        Process pro = new Process();
        ProcessStartInfo psi = new ProcessStartInfo("cmd");

        string machinename = SystemInformation.ComputerName;
        psi.UseShellExecute = false;
        psi.RedirectStandardInput = true;
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;
        psi.CreateNoWindow = true;

        // Reset before each run so results from an earlier run do not show in GetStatus.
        UpdatedOk = false;
        CouldNotBlock = false;
        WaitingToBlock = false;

        pro.StartInfo = psi;
        pro.EnableRaisingEvents = true;
        // Handlers are attached before Start. Asynchronous reading keeps cmd from stalling on a
        // full output pipe.
        pro.OutputDataReceived += ReceiveOutput;
        pro.ErrorDataReceived += ReceiveError;

        pro.Start();
        pro.BeginOutputReadLine();
        pro.BeginErrorReadLine();

        StreamWriter input = pro.StandardInput;
        // AutoFlush sends each command to cmd as it is written. The closing "exit" ends cmd so
        // HasExited turns true when Setupwarehouse finishes.
        input.AutoFlush = true;

        input.WriteLine("c:");

        //This is so it works on both 32 and 64 bit machines
        string programFilesPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles).TrimEnd(backSlash);

        // Program Files is trimmed of its trailing backslash so joining adds exactly one.
        input.WriteLine("cd \"" + programFilesPath + "\\Microsoft Visual Studio 2005 Team Foundation Server\\Tools\"");
        
        // access and reader sit inside quotes. StartRebuild is reached only after
        // CheckRegistryEntries has rejected them if they hold quotes or cmd metacharacters.
        input.WriteLine("Setupwarehouse -v -s " + machinename + " -d TfsWarehouse -c Warehouseschema.xml -a \"" + access + "\" -ra \"" + reader + "\" -rebuild -mturl http://" + machinename + ":8080");
       
        input.WriteLine("exit");
        input.Close();

        return pro;
    }

    private bool CheckRegistryEntries()
    {
        access = "";
        reader = "";
        
        try
        {
            access = GetRegistryValue("AccessAccount");
            reader = GetRegistryValue("ReaderAccount");
            // Both accounts must be non-empty, differ from each other and hold none of
            // unsafeCommandChars. A missing key or value throws here and yields false.
            return (access != reader) && access.Length > 0 && reader.Length > 0
                && access.IndexOfAny(unsafeCommandChars) < 0 && reader.IndexOfAny(unsafeCommandChars) < 0;
        }
        catch
        {
        }
        
        return false;
    }
    
    private string GetRegistryValue(string name)
    {
        RegistryKey HKLM = Registry.LocalMachine;
        using (RegistryKey keyService = HKLM.OpenSubKey(@"SOFTWARE\Fendetra\Agile Software Development with Scrum\RebuilderService"))
        {
            // Null when the value is missing or not a string. A missing key throws, which callers
            // catch.
            return keyService.GetValue(name) as string;
        }
    }
    
    private bool SetRegistryValue(string name, string value)
    {
        try
        {
            RegistryKey HKLM = Registry.LocalMachine;
            // Opens or creates the key. Values are not validated here; Start checks them. Any
            // failure gives false.
            using (RegistryKey keyService = HKLM.CreateSubKey(@"SOFTWARE\Fendetra\Agile Software Development with Scrum\RebuilderService"))
            {
                keyService.SetValue(name, value);
            }
            return true;
        }
        catch
        {
        }   
        return false;     
    }

    private void ReceiveError(Object sender, DataReceivedEventArgs e)
    {
    }

    private void ReceiveOutput(Object sender, DataReceivedEventArgs e)
    {
        if (e.Data != null) 
        {
            // Follows only the latest line, so any later line clears it. UpdatedOk and
            // CouldNotBlock stay true once seen.
            WaitingToBlock = e.Data.Contains("Waiting to block");

            if ( e.Data.Contains("Warehouse updated successfully") )
            {
                UpdatedOk = true;
            }
            if ( e.Data.Contains("Could not block") )
            {
                CouldNotBlock = true;
            }
        }
    }
    
    char[] backSlash = new char[] { '\\' };

    private static readonly char[] unsafeCommandChars = new char[] { '&', '|', '<', '>', '^', '"', '%', '!', '\r', '\n' };
}
