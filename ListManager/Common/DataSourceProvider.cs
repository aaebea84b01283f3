/*
 * Converts objects to and from XML with XmlSerializer, reading from a file path or an XmlDocument
 * and writing to a file path or a string. Each generic method builds a serializer for T. The
 * readers start from a new T and return it unchanged when a FileNotFoundException occurs, so a
 * missing data file yields a default object.
 */
using System.Text;
using System.Xml.Serialization;
using System.Xml;
using System.IO;

namespace Fendetra.TeamSystem.Scrum.Common
{
  public class DataSourceProvider
  {

    public static T CreateInstance<T>(string dataSourcePath)
      where T : new()
    {
      // Returned when the file is absent; other exceptions, such as malformed XML, still propagate
      // to the caller.
      T instance = new T();
      XmlSerializer xmlSerializer = new XmlSerializer(typeof(T));
      try
      {
        using (TextReader textReader = new StreamReader(dataSourcePath))
          instance = (T)xmlSerializer.Deserialize(textReader);
      }
      catch (FileNotFoundException)
      { }
      return instance;
    }

    public static T CreateInstance<T>(XmlDocument xmlDocument)
      where T : new()
    {
      T instance = new T();
      XmlSerializer xmlSerializer = new XmlSerializer(typeof(T));
      try
      {
        using (XmlReader xmlReader = new XmlNodeReader(xmlDocument))
          instance = (T)xmlSerializer.Deserialize(xmlReader);
      }
      catch (FileNotFoundException)
      { }
      return instance;
    }


    public static void SaveInstance<T>(T t, string dataSourcePath)
      where T : new()
    {
      XmlSerializer xmlSerializer = new XmlSerializer(typeof(T));
      using (TextWriter textWriter = new StreamWriter(dataSourcePath))
        xmlSerializer.Serialize(textWriter, t);
    }

    public static string SaveInstance<T>(T t)
      where T : new()
    {
      string returnValue = string.Empty;
      XmlSerializer xmlSerializer = new XmlSerializer(typeof(T));
      StringBuilder sb = new StringBuilder();
      using (TextWriter textWriter = new StringWriter(sb))
      {
        xmlSerializer.Serialize(textWriter, t);
        // StringWriter.ToString returns the builder's text that Serialize has just written.
        returnValue = textWriter.ToString();
      }
      return returnValue;
    }

  }

}
