/*
 * Two plain holders carry data for an export run. ExportEventArgs bundles the team project, the
 * target file name and a progress callback going in, and ExportResultArgs bundles the file name
 * and a status coming back. Each stores its constructor arguments unchanged, with no null or empty
 * checks. Each exposes them through read-write properties, so any holder of the object can replace
 * a value after construction.
 */
using System;

namespace ComponentLibrary.BackgroundWorkerArgs
{
    /// <summary>
    /// EventArgs for starting background worker to export project artifacts to xml file
    /// </summary>
    public class ExportEventArgs : EventArgs
    {
        private TeamProjectEx project;
        private string fileName;
        private TeamProject.Callback progressFunctionCallBack;

        /// <summary>
        /// The file name is kept as a plain string, and nothing here checks that the path exists or
        /// can be written.
        /// </summary>
        public ExportEventArgs(TeamProjectEx project, string fileName, TeamProject.Callback progressFunctionCallBack)
        {
            this.project = project;
            this.fileName = fileName;
            this.progressFunctionCallBack = progressFunctionCallBack;
        }

        public TeamProjectEx Project
        {
            get { return project; }
            set { project = value; }
        }

        public string FileName
        {
            get { return fileName; }
            set { fileName = value; }
        }

        public TeamProject.Callback ProgressFunctionCallBack
        {
            get { return progressFunctionCallBack; }
            set { progressFunctionCallBack = value; }
        }
    }

    /// <summary>
    /// EventArgs for a result of the background worker completing an export event
    /// </summary>
    public class ExportResultArgs : EventArgs
    {
        private string fileName;
        private TeamProjectEx.Status status;

        public ExportResultArgs(string fileName, TeamProjectEx.Status status)
        {
            this.fileName = fileName;
            this.status = status;
        }

        public string FileName
        {
            get { return fileName; }
            set { fileName = value; }
        }

        public TeamProjectEx.Status Status
        {
            get { return status; }
            set { status = value; }
        }
    }
}
