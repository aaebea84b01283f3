<%@ WebService Language="C#" Class="ControllerService" %>
// Stand-in for TFS's warehouse controller web service (Run, GetWarehouseStatus), served by the
// host on port 8080. Run starts a processing run - the adapters, then the OLAP cube, each stage
// lasting two seconds - and refuses while one runs.
using System;
using System.Web.Services;

public enum WarehouseStatus
{
    Idle,
    RunningAdapters,
    ProcessingOlap,
}

[WebService(Namespace = "http://schemas.microsoft.com/TeamFoundation/2005/06/Services/Controller/03")]
[WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
public class ControllerService : WebService
{
    private static readonly object sync = new object();
    private static DateTime? runStarted;

    private static readonly TimeSpan Stage = TimeSpan.FromSeconds(2);

    [WebMethod]
    public bool Run()
    {
        lock (sync)
        {
            if (GetWarehouseStatus() != WarehouseStatus.Idle)
            {
                return false;
            }
            runStarted = DateTime.UtcNow;
            return true;
        }
    }

    [WebMethod]
    public WarehouseStatus GetWarehouseStatus()
    {
        lock (sync)
        {
            TimeSpan elapsed = DateTime.UtcNow - (runStarted ?? DateTime.MinValue);
            if (runStarted == null || elapsed >= Stage + Stage)
            {
                runStarted = null;
                return WarehouseStatus.Idle;
            }
            return elapsed < Stage ? WarehouseStatus.RunningAdapters : WarehouseStatus.ProcessingOlap;
        }
    }
}
