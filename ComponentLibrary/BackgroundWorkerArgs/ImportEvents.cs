/*
 * Two plain holders carry data for an import run: ImportEventArgs bundles what the import starts
 * with, and ImportResultArgs bundles what it ends with. Both hold a Form and a file name, so the
 * same progress form and file can be handed from start to completion. Each stores its constructor
 * arguments unchanged, with no null or empty checks, and exposes them through read-write
 * properties.
 */
using System;
using System.Windows.Forms;
using System.Xml;

namespace ComponentLibrary.BackgroundWorkerArgs
{
    public class ImportEventArgs : EventArgs
    {
        private TeamProjectEx project;
        private bool shiftDates;
        private XmlDocument xmlDom;
        private TeamProject.Callback progressFunctionCallback;
        private Form progressForm;
        private string witDBConnectionString;
        private string fileName;

        /// <summary>
        /// The parameter order differs from the field order: the progress callback comes third and
        /// the XmlDocument fourth. Because a delegate and an XmlDocument are unrelated types,
        /// passing them swapped fails to compile rather than mixing them silently.
        /// </summary>
        public ImportEventArgs(TeamProjectEx project, bool shiftDates, TeamProject.Callback progressFunctionCallback, XmlDocument xmlDom, Form progressForm, string witDBConnectionString, string fileName)
        {
            this.project = project;
            this.shiftDates = shiftDates;
            this.progressFunctionCallback = progressFunctionCallback;
            this.xmlDom = xmlDom;
            this.progressForm = progressForm;
            this.witDBConnectionString = witDBConnectionString;
            this.fileName = fileName;
        }

        public TeamProjectEx Project
        {
            get { return project; }
            set { project = value; }
        }

        /// <summary>
        /// A plain flag that this class only carries; no date logic is applied here.
        /// </summary>
        public bool ShiftDates
        {
            get { return shiftDates; }
            set { shiftDates = value; }
        }

        public XmlDocument XmlDom
        {
            get { return xmlDom; }
            set { xmlDom = value; }
        }

        public TeamProject.Callback ProgressFunctionCallback
        {
            get { return progressFunctionCallback; }
            set { progressFunctionCallback = value; }
        }

        public Form ProgressForm
        {
            get { return progressForm; }
            set { progressForm = value; }
        }

        /// <summary>
        /// Kept as a raw string; no format check is made and no connection is opened here.
        /// </summary>
        public string WitDBConnectionString
        {
            get { return witDBConnectionString; }
            set { witDBConnectionString = value; }
        }

        public string FileName
        {
            get { return fileName; }
            set { fileName = value; }
        }
    }

    /// <summary>
    /// EventArgs for a result of the background worker completing an import event
    /// </summary>
    public class ImportResultArgs : EventArgs
    {
        private TeamProjectEx.Status status;
        private Form progressForm;
        private string fileName;

        public ImportResultArgs(TeamProjectEx.Status status, Form progressForm, string fileName)
        {
            this.status = status;
            this.progressForm = progressForm;
            this.fileName = fileName;

        }

        public TeamProjectEx.Status Status
        {
            get { return status; }
            set { status = value; }
        }

        public Form ProgressForm
        {
            get { return progressForm; }
            set { progressForm = value; }
        }

        public string FileName
        {
            get { return fileName; }
            set { fileName = value; }
        }
    }
}
