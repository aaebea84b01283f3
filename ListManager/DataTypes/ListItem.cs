namespace Fendetra.TeamSystem.Scrum.ListManager.DataTypes
{
  using System.Xml.Serialization;

  [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.42")]
  [System.SerializableAttribute()]
  [System.Diagnostics.DebuggerStepThroughAttribute()]
  [System.ComponentModel.DesignerCategoryAttribute("code")]
  [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.microsoft.com/VisualStudio/2005/workitemtracking/globallists")]
  public class ListItem {
    private string value;

    public ListItem() { }

    public ListItem(string value)
    {
      this.value = value;
    }

    [System.Xml.Serialization.XmlAttributeAttribute("value", DataType="token")]
    public string Value
    {
      get
      {
        return this.value;
      }
      set
      {
        this.value = value;
      }
    }
  }
}
