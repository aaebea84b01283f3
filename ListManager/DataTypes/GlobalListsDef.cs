namespace Fendetra.TeamSystem.Scrum.ListManager.DataTypes
{
  using System.Xml.Serialization;
  using System.Collections.Generic;

  [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.42")]
  [System.SerializableAttribute()]
  [System.Diagnostics.DebuggerStepThroughAttribute()]
  [System.ComponentModel.DesignerCategoryAttribute("code")]
  [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.microsoft.com/VisualStudio/2005/workitemtracking/globallists")]
  [System.Xml.Serialization.XmlRootAttribute("GLOBALLISTS", Namespace="http://schemas.microsoft.com/VisualStudio/2005/workitemtracking/globallists", IsNullable=false)]
  public class GlobalListsDef {
    private List<GlobalListDef> globalLists;

    [System.Xml.Serialization.XmlElementAttribute("GLOBALLIST", Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
    public List<GlobalListDef> GlobalLists
    {
      get
      {
        return this.globalLists;
      }
      set
      {
        this.globalLists = value;
      }
    }
  }
}
