using System;
using System.Security.Principal;
using ComponentLibrary.RebuildService;
using ComponentLibrary.WarehouseService;

namespace ComponentLibrary
{
    /// <summary>
    /// Encapsulate access to the web services that trigger processing and rebuilding of the WarehouseDatabase
    /// </summary>
    public class Warehouse
    {
        #region private internals
        bool timedOut;
        ControllerService controllerService = new ControllerService();
        RebuilderService rebuilderService = new RebuilderService();
        #endregion

        #region constructor
        /// <summary>
        /// Construct Warehouse object and get an access to the services.
        /// </summary>
        /// <param name="serverName"></param>
        public Warehouse(string serverName)
        {
            string rebuilderUrl = rebuilderService.Url;
            string[] parts = rebuilderUrl.Split('/');

            controllerService.UseDefaultCredentials = true;
            rebuilderService.UseDefaultCredentials = true;

            // Only the literal host is swapped here, so the controller URL keeps its own port.
            controllerService.Url = controllerService.Url.Replace("tfshost.example", serverName);
            rebuilderService.Url = rebuilderUrl.Replace(parts[2], serverName);
        }
        #endregion

        #region Members
        /// <summary>
        /// Trigger a warehouse database rebuild request.
        /// </summary>
        /// <param name="refused">Set to true if permissions refuse to allow rebuild to proceed</param>
        /// <param name="registryProblem">Set to true if the required registry key is missing.</param>
        /// <returns></returns>
        public bool Rebuild(out bool refused, out bool registryProblem)
        {
            refused = false;
            registryProblem = false;
            try
            {
                // The service returns 0 for started, 1 for failed and 2 for bad registry entries.
                // Only 0 counts as success.
                int rebuildResult = rebuilderService.Start();
                registryProblem = rebuildResult == 2;
                return rebuildResult == 0;
            }
            catch (Exception e)
            {
                // refused is derived from message text only. Any other failure returns false with
                // both flags false.
                refused = e.Message.Contains("Forbidden") ||
                          (e.InnerException != null && e.InnerException.Message.Contains("actively refused"));
            }

            return false;
        }

        /// <summary>
        /// Get or set access account
        /// </summary>
        public string AccessAccount
        {
            get { return rebuilderService.GetAccessAccount(); }
            set { rebuilderService.SetAccessAccount(value); }
        }

        /// <summary>
        /// Get or set reader account
        /// </summary>
        public string ReaderAccount
        {
            get { return rebuilderService.GetReaderAccount(); }
            set { rebuilderService.SetReaderAccount(value); }
        }

        /// <summary>
        /// Update the warehouse database from Team Foundation Server
        /// </summary>
        /// <returns></returns>
        public bool Update()
        {
            return controllerService.Run();
        }

        /// <summary>
        /// Get the status of rebuild operation.
        /// </summary>
        public string RebuildStatus
        {
            get { return GetStatus(); }
        }

        /// <summary>
        /// Get the status of an update operation.
        /// </summary>
        public string UpdateStatus
        {
            get { return controllerService.GetWarehouseStatus().ToString(); }
        }

        /// <summary>
        /// Is an update in progress?
        /// </summary>
        public bool Updating
        {
            // Any status other than Idle, including unknown ones, counts as updating.
            get { return controllerService.GetWarehouseStatus() != WarehouseStatus.Idle; }
        }

        /// <summary>
        /// Is a rebuild in progress?
        /// </summary>
        public bool Rebuilding
        {
            get
            {
                string status = GetStatus();
                // Waiting to block counts as rebuilding. The fallback strings from GetStatus never
                // match, so a failed status call reads as not rebuilding.
                return status == "Rebuilding" || status == "Waiting to block";
            }
        }

        /// <summary>
        /// Did a rebuild complete successfully?
        /// </summary>
        public bool RebuiltOk
        {
            // This calls the service directly, so a failure throws instead of falling back like
            // GetStatus.
            get { return rebuilderService.GetStatus() == "Successful rebuild"; }
        }
        #endregion

        #region Private members
        private string GetStatus()
        {
            try
            {
                return rebuilderService.GetStatus();
            }
            catch (Exception e)
            {
                // A timeout yields "Timed Out" and any other failure "Status not available".
                // timedOut keeps the last outcome.
                timedOut = e.Message.Contains("timed out");
                if (!timedOut)
                {
                    return "Status not available";
                }
            }
            return "Timed Out";
        }
        #endregion
    }
}
