namespace Fendetra.TeamSystem.Scrum.ListManager.DataTypes
{
  using System.Xml.Serialization;

  [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.42")]
  [System.SerializableAttribute()]
  [System.Diagnostics.DebuggerStepThroughAttribute()]
  [System.ComponentModel.DesignerCategoryAttribute("code")]
  [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.microsoft.com/VisualStudio/2005/workitemtracking/globallists")]
  public class GlobalListDef {
    private string name;
    private ListItemCollection listItems;

    [System.Xml.Serialization.XmlElementAttribute("LISTITEM", Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
    public ListItemCollection ListItems
    {
      get
      {
        return this.listItems;
      }
      set
      {
        this.listItems = value;
      }
    }

    [System.Xml.Serialization.XmlAttributeAttribute("name")]
    public string Name
    {
      get
      {
        return this.name;
      }
      set
      {
        this.name = value;
      }
    }
  }
}
