/*
 * Loads an XML file into this document and validates it against the Loader3.xsd schema embedded in
 * the assembly, returning an error message or null. Both handlers write the shared message field,
 * so the last reported problem is the one returned.
 */
using System.Xml;
using System.Xml.Schema;
using System.IO;
using System.Reflection;

namespace ComponentLibrary
{
    public class LoaderDocument : XmlDocument
    {
        private string filename;
        private string message = null;

        public LoaderDocument(string filename)
        {
            this.filename = filename;
            // With no resolver, loading does not fetch external DTDs or entities.
            this.XmlResolver = null;
        }

        public bool IsValid(ref string error)
        {
            error = ValidationError();
            // A null message means the file loaded and passed validation.
            return (error == null);
        }

        public string ValidationError()
        {
            try
            {
                Load(filename);
            }
            catch
            {
                return filename + " does not contain XML";
            }
            LoadSchema();
            // Validation runs only if the schema loaded without reporting an error.
            if (message == null)
            {
                // Validate reports errors through CheckFile instead of throwing, and each report
                // overwrites message.
                Validate(new ValidationEventHandler(CheckFile));
            }
            return message;
        }

        private void LoadSchema()
        {
            var assembly = Assembly.GetExecutingAssembly();
            var resourceName = "ComponentLibrary.Loader3.xsd";
            Stream xsd = assembly.GetManifestResourceStream(resourceName);
            XmlSchema schema = XmlSchema.Read(xsd, new ValidationEventHandler(this.CheckSchema));
            xsd.Close();
            var schemas = new XmlSchemaSet();
            schemas.Add(schema);
            schemas.Compile();
            this.Schemas = schemas;
        }

        private void CheckSchema(object sender, ValidationEventArgs args)
        {
            message = "Internal Schema failed to load: " + args.Message;
        }

        private void CheckFile(object sender, ValidationEventArgs args)
        {
            message = "XML Validation failed: " + args.Message;
        }
    }
}
