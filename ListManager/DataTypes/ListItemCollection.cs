/*
 * List of ListItem values, the type ListEditingBox.ListItems reads and writes.
 */
namespace Fendetra.TeamSystem.Scrum.ListManager.DataTypes
{
  using System.Collections.Generic;
  using Fendetra.TeamSystem.Scrum.ListManager.DataTypes;

  public class ListItemCollection : List<ListItem>
  {}
}
