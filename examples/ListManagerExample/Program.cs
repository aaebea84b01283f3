using System;
using System.Windows.Forms;
using Fendetra.TeamSystem.Scrum.Common;
using Fendetra.TeamSystem.Scrum.ListManager;
using Fendetra.TeamSystem.Scrum.ListManager.DataTypes;

namespace ListManagerExample
{
    /// <summary>
    /// Edits one list of a global lists file in a ListEditingBox; the list is saved back when the window closes.
    /// Arguments: the file, the name of the list (default: the first list).
    /// </summary>
    static class Program
    {
        /// <summary>
        /// WinForms needs a single-threaded apartment on the thread that runs Application.Run.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            string file = args[0];
            GlobalListsDef lists = DataSourceProvider.CreateInstance<GlobalListsDef>(file);
            // Find returns null when no list has the given name. Without a second argument the
            // first list is taken, so the null check below only catches a misspelt name.
            GlobalListDef list = args.Length > 1 ? lists.GlobalLists.Find(l => l.Name == args[1]) : lists.GlobalLists[0];
            if (list == null)
            {
                Console.WriteLine("{0} has no list named {1}.", file, args[1]);
                return;
            }

            ListEditingBox box = new ListEditingBox();
            box.ListItems = list.ListItems;
            // The window is sized to the box.
            Form form = new Form { Text = list.Name, ClientSize = box.Size };
            form.Controls.Add(box);
            // Items are copied back and the file saved only once, when the window closes.
            form.FormClosed += delegate
            {
                list.ListItems = box.ListItems;
                DataSourceProvider.SaveInstance(lists, file);
            };
            Application.Run(form);
        }
    }
}
