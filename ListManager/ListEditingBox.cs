/*
 * User control where strings typed into a text box are added to a list box, removed, and reordered
 * with buttons. The list box holds plain strings as the working state, and ListItems converts them
 * to and from a ListItemCollection, so callers see UI edits only by reading the property
 * afterwards. Handlers wired in InitializeComponent check the selection before calling MoveItem,
 * which relies on those checks for valid indices.
 */
namespace Fendetra.TeamSystem.Scrum.ListManager
{
  using System;
  using System.ComponentModel;
  using System.Windows.Forms;
  using Fendetra.TeamSystem.Scrum.ListManager.DataTypes;
  /// <summary>
  /// A customised listbox control that manages the adding and removing of items to a listbox.
  /// </summary>

  public class ListEditingBox : UserControl
  {
    private IContainer components;
    private Button MoveItemUp;
    private Button MoveItemDown;
    private Button RemoveItem;
    private Button AddItem;
    private TextBox ItemName;
    private ListBox ListOfItems;
    private ListItemCollection listItems = new ListItemCollection();

    /// <summary>
    /// Initializes a new instance of the ListEditingBox class.
    /// </summary>
    public ListEditingBox()
    {
      this.InitializeComponent();
    }

    /// <summary>
    /// Gets or sets the items in the listbox.
    /// </summary>
    public ListItemCollection ListItems
    {
      get
      {
        // Rebuilt on every read from the list box, so the result is a snapshot and any earlier
        // field value is discarded.
        listItems = new ListItemCollection();
        // The cast to string holds because items are only added as strings, by the setter or
        // OnAddItemClick.
        foreach (string item in ListOfItems.Items)
        {
          listItems.Add(new ListItem(item));
        }
        return listItems;
      }
      set
      {
        listItems = value;
        ListOfItems.Items.Clear();
        foreach (ListItem li in listItems)
        {
          ListOfItems.Items.Add(li.Value);
        }
      }
    }

    private void MoveItem(int distance)
    {
      int selectedIndex = this.ListOfItems.SelectedIndex;
      object selectedItem = this.ListOfItems.Items[selectedIndex];
      this.ListOfItems.Items.RemoveAt(selectedIndex);
      // Example: with index 2 selected and distance -1, the item is removed and reinserted at
      // index 1, and reselecting keeps the highlight on the moved item.
      this.ListOfItems.Items.Insert(selectedIndex + distance, selectedItem);
      this.ListOfItems.SelectedItem = selectedItem;
    }

    private void OnAddItemClick(object sender, EventArgs e)
    {
      // Blank or whitespace-only input is ignored, but non-blank text is stored untrimmed.
      if (this.ItemName.Text.Trim().Length > 0)
      {
        this.ListOfItems.Items.Add(this.ItemName.Text);
        this.ItemName.Text = string.Empty;
      }
    }

    private void OnItemNameKeyDown(object sender, KeyEventArgs e)
    {
      if (e.KeyCode == Keys.Return)
      {
        this.OnAddItemClick(sender, e);
      }
    }

    private void OnItemNameMouseUp(object sender, MouseEventArgs e)
    {
      this.ItemName.Focus();
    }

    private void OnMoveItemDownClick(object sender, EventArgs e)
    {
      // Rules out no selection (-1) and the last item, whose index plus one would fall past Count.
      if (this.ListOfItems.SelectedIndex > -1 && this.ListOfItems.SelectedIndex + 1 < this.ListOfItems.Items.Count)
      {
        this.MoveItem(1);
      }
    }

    private void OnMoveItemUpClick(object sender, EventArgs e)
    {
      if (this.ListOfItems.SelectedIndex > 0)
      {
        this.MoveItem(-1);
      }
    }

    private void OnRemoveItemClick(object sender, EventArgs e)
    {
      int selectedIndex = this.ListOfItems.SelectedIndex;
      if (selectedIndex > -1)
      {
        this.ListOfItems.Items.RemoveAt(selectedIndex);
      }
    }

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
    protected override void Dispose(bool disposing)
    {
      if (disposing && (this.components != null))
      {
        this.components.Dispose();
      }
      base.Dispose(disposing);
    }

    #region Component Designer generated code

    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      this.MoveItemUp = new System.Windows.Forms.Button();
      this.MoveItemDown = new System.Windows.Forms.Button();
      this.RemoveItem = new System.Windows.Forms.Button();
      this.AddItem = new System.Windows.Forms.Button();
      this.ItemName = new System.Windows.Forms.TextBox();
      this.ListOfItems = new System.Windows.Forms.ListBox();
      this.SuspendLayout();
      // 
      // MoveItemUp
      // 
      this.MoveItemUp.Location = new System.Drawing.Point(215, 84);
      this.MoveItemUp.Name = "MoveItemUp";
      this.MoveItemUp.Size = new System.Drawing.Size(78, 23);
      this.MoveItemUp.TabIndex = 13;
      this.MoveItemUp.Text = "Move Up";
      this.MoveItemUp.UseVisualStyleBackColor = true;
      this.MoveItemUp.Click += new System.EventHandler(this.OnMoveItemUpClick);
      // 
      // MoveItemDown
      // 
      this.MoveItemDown.Location = new System.Drawing.Point(215, 113);
      this.MoveItemDown.Name = "MoveItemDown";
      this.MoveItemDown.Size = new System.Drawing.Size(78, 23);
      this.MoveItemDown.TabIndex = 12;
      this.MoveItemDown.Text = "Move Down";
      this.MoveItemDown.UseVisualStyleBackColor = true;
      this.MoveItemDown.Click += new System.EventHandler(this.OnMoveItemDownClick);
      // 
      // RemoveItem
      // 
      this.RemoveItem.Location = new System.Drawing.Point(215, 28);
      this.RemoveItem.Name = "RemoveItem";
      this.RemoveItem.Size = new System.Drawing.Size(78, 23);
      this.RemoveItem.TabIndex = 11;
      this.RemoveItem.Text = "Remove";
      this.RemoveItem.UseVisualStyleBackColor = true;
      this.RemoveItem.Click += new System.EventHandler(this.OnRemoveItemClick);
      // 
      // AddItem
      // 
      this.AddItem.Location = new System.Drawing.Point(215, 2);
      this.AddItem.Name = "AddItem";
      this.AddItem.Size = new System.Drawing.Size(78, 23);
      this.AddItem.TabIndex = 10;
      this.AddItem.Text = "Add";
      this.AddItem.UseVisualStyleBackColor = true;
      this.AddItem.Click += new System.EventHandler(this.OnAddItemClick);
      // 
      // ItemName
      // 
      this.ItemName.Location = new System.Drawing.Point(2, 2);
      this.ItemName.Name = "ItemName";
      this.ItemName.Size = new System.Drawing.Size(208, 20);
      this.ItemName.TabIndex = 9;
      this.ItemName.KeyDown += new System.Windows.Forms.KeyEventHandler(this.OnItemNameKeyDown);
      this.ItemName.MouseUp += new System.Windows.Forms.MouseEventHandler(this.OnItemNameMouseUp);
      // 
      // ListOfItems
      // 
      this.ListOfItems.FormattingEnabled = true;
      this.ListOfItems.Location = new System.Drawing.Point(2, 28);
      this.ListOfItems.Name = "ListOfItems";
      this.ListOfItems.Size = new System.Drawing.Size(208, 108);
      this.ListOfItems.TabIndex = 8;
      // 
      // ListEditingBox
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.Controls.Add(this.MoveItemUp);
      this.Controls.Add(this.MoveItemDown);
      this.Controls.Add(this.RemoveItem);
      this.Controls.Add(this.AddItem);
      this.Controls.Add(this.ItemName);
      this.Controls.Add(this.ListOfItems);
      this.Name = "ListEditingBox";
      this.Size = new System.Drawing.Size(298, 140);
      this.ResumeLayout(false);
      this.PerformLayout();

    }

    #endregion

  }
}
