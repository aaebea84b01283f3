/*
 * Drives a ListEditingBox through its child controls, found by name, as a user would. Text is
 * typed into ItemName and added with the button or with Enter, and rows are selected in
 * ListOfItems before the remove and move buttons are pressed. A second class loads a global lists
 * document from a file, saves it back and reloads it from a file, a string and a document. It
 * checks that both lists and their items survive each step, and that a missing file gives an
 * instance with no lists.
 */
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using Fendetra.TeamSystem.Scrum.Common;
using Fendetra.TeamSystem.Scrum.ListManager;
using Fendetra.TeamSystem.Scrum.ListManager.DataTypes;
using Xunit;

namespace ScrumTools.Tests
{
    /// <summary>The ListEditingBox as a user drives it, on a form under Xvfb.</summary>
    public class ListEditingBoxTests
    {
        /// <summary>
        /// Each test gets a new box on a new form, and the form is shown so the buttons are visible
        /// and PerformClick raises their Click.
        /// </summary>
        private readonly ListEditingBox box = new ListEditingBox();
        private readonly Form form = new Form();

        public ListEditingBoxTests()
        {
            form.Controls.Add(box);
            form.Show();
        }

        /// <summary>
        /// Finds a direct child of the box by its control Name and casts it to the expected type.
        /// </summary>
        private T Child<T>(string name) where T : Control
        {
            return (T)box.Controls[name];
        }

        private string[] Items()
        {
            return box.ListItems.ConvertAll(i => i.Value).ToArray();
        }

        /// <summary>
        /// Puts the text into ItemName, then commits it either by invoking the protected OnKeyDown
        /// with Return, as pressing Enter would, or by clicking AddItem.
        /// </summary>
        private void Type(string text, bool pressEnter)
        {
            TextBox itemName = Child<TextBox>("ItemName");
            itemName.Text = text;
            if (pressEnter)
            {
                typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(itemName, new object[] { new KeyEventArgs(Keys.Return) });
            }
            else
            {
                Child<Button>("AddItem").PerformClick();
            }
        }

        /// <summary>
        /// Selects the row first, because the remove and move buttons act on the selected item.
        /// </summary>
        private void Press(string button, int selected)
        {
            Child<ListBox>("ListOfItems").SelectedIndex = selected;
            Child<Button>(button).PerformClick();
        }

        [Fact]
        public void ItemsAreAddedByButtonAndEnterButNotWhenBlank()
        {
            Type("Red", false);
            Type("Blue", true);
            // Whitespace alone must not be added, and afterwards the field holds nothing but
            // whitespace.
            Type("   ", false);
            Assert.Equal(new[] { "Red", "Blue" }, Items());
            Assert.Equal("", Child<TextBox>("ItemName").Text.Trim());
        }

        [Fact]
        public void RemoveAndMoveChangeTheOrderAndStopAtTheEnds()
        {
            ListItemCollection items = new ListItemCollection();
            items.AddRange(new[] { new ListItem("a"), new ListItem("b"), new ListItem("c"), new ListItem("d") });
            box.ListItems = items;

            // Moving the first item up or the last item down changes nothing. Then a moves down
            // past b (b,a,c,d) and d moves up past c (b,a,d,c).
            Press("MoveItemUp", 0);
            Press("MoveItemDown", 3);
            Assert.Equal(new[] { "a", "b", "c", "d" }, Items());
            Press("MoveItemDown", 0);
            Press("MoveItemUp", 3);
            Assert.Equal(new[] { "b", "a", "d", "c" }, Items());
            // Removing index 1 takes out a, leaving b,d,c.
            Press("RemoveItem", 1);
            Assert.Equal(new[] { "b", "d", "c" }, Items());
        }
    }

    /// <summary>Global lists definitions through DataSourceProvider.</summary>
    public class DataSourceProviderTests
    {
        /// <summary>
        /// The root carries the global lists namespace while the GLOBALLIST and LISTITEM elements
        /// are unqualified, matching the XmlType namespace and the Unqualified form declared on
        /// GlobalListDef.
        /// </summary>
        private const string TwoLists =
            "<gl:GLOBALLISTS xmlns:gl=\"http://schemas.microsoft.com/VisualStudio/2005/workitemtracking/globallists\">" +
            "<GLOBALLIST name=\"Teams\"><LISTITEM value=\"Red\" /><LISTITEM value=\"Blue\" /></GLOBALLIST>" +
            "<GLOBALLIST name=\"Environments\"><LISTITEM value=\"Test\" /></GLOBALLIST></gl:GLOBALLISTS>";

        private static void AssertTwoLists(GlobalListsDef lists)
        {
            Assert.Equal(2, lists.GlobalLists.Count);
            Assert.Equal("Teams", lists.GlobalLists[0].Name);
            Assert.Equal(new[] { "Red", "Blue" }, lists.GlobalLists[0].ListItems.ConvertAll(i => i.Value).ToArray());
            Assert.Equal("Environments", lists.GlobalLists[1].Name);
            Assert.Equal("Test", lists.GlobalLists[1].ListItems[0].Value);
        }

        [Fact]
        public void ListsRoundTripThroughFileStringAndDocument()
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, TwoLists);
            GlobalListsDef lists = DataSourceProvider.CreateInstance<GlobalListsDef>(file);
            AssertTwoLists(lists);

            // Saving overwrites the file the lists were read from, and reading it again must give
            // the same two lists.
            DataSourceProvider.SaveInstance(lists, file);
            AssertTwoLists(DataSourceProvider.CreateInstance<GlobalListsDef>(file));

            XmlDocument dom = new XmlDocument();
            // The string overload of SaveInstance returns the XML text, which is loaded into a
            // document for the XmlDocument overload of CreateInstance.
            dom.LoadXml(DataSourceProvider.SaveInstance(lists));
            AssertTwoLists(DataSourceProvider.CreateInstance<GlobalListsDef>(dom));
        }

        [Fact]
        public void MissingFileGivesAnEmptyInstance()
        {
            // A path that does not exist gives an instance whose GlobalLists is null, rather than
            // an exception.
            GlobalListsDef lists = DataSourceProvider.CreateInstance<GlobalListsDef>(Path.Combine(Path.GetTempPath(), "no-such-lists.xml"));
            Assert.Null(lists.GlobalLists);
        }
    }
}
