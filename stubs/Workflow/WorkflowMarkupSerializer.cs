// Stands in for the Windows Workflow markup serializer: reads a .rules file. Each element is an
// object, its type taken from the rules types for the default namespace and from
// clr-namespace:X;Assembly=Y otherwise; attributes and Type.Property elements set its properties
// or fill its collections, "{x:Null}" is null, and what the types here lack is skipped.
using System;
using System.Collections;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Workflow.Activities.Rules;
using System.Xml;

namespace System.Workflow.ComponentModel.Serialization
{
    public class WorkflowMarkupSerializer
    {
        public object Deserialize(XmlReader reader)
        {
            XmlDocument document = new XmlDocument();
            document.Load(reader);
            return Build(document.DocumentElement);
        }

        private static object Build(XmlElement element)
        {
            Type type = TypeOf(element);
            if (type.IsPrimitive || type == typeof(string))
                return Convert.ChangeType(element.InnerText, type, CultureInfo.InvariantCulture);

            object result = Activator.CreateInstance(type);
            foreach (XmlAttribute attribute in element.Attributes)
            {
                PropertyInfo property = type.GetProperty(attribute.LocalName);
                // Of the markup extensions only a null is read; any other braced value goes to the
                // property's converter as text, where the Workflow serializer would resolve the
                // extension.
                if (attribute.NamespaceURI.Length == 0 && property != null && property.CanWrite)
                    property.SetValue(result, attribute.Value.StartsWith("{") && attribute.Value.EndsWith(":Null}") ? null
                        : TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString(attribute.Value), null);
            }
            foreach (XmlElement propertyElement in element.ChildNodes.OfType<XmlElement>())
            {
                PropertyInfo property = type.GetProperty(propertyElement.LocalName.Substring(propertyElement.LocalName.IndexOf('.') + 1));
                if (property == null)
                    continue;
                IList collection = property.GetValue(result, null) as IList;
                foreach (XmlElement value in propertyElement.ChildNodes.OfType<XmlElement>())
                {
                    if (collection != null)
                        collection.Add(Build(value));
                    else
                        property.SetValue(result, Build(value), null);
                }
            }
            return result;
        }

        private static Type TypeOf(XmlElement element)
        {
            if (!element.NamespaceURI.StartsWith("clr-namespace:"))
                return typeof(RuleSet).Assembly.GetType(typeof(RuleSet).Namespace + "." + element.LocalName, true);
            string[] parts = element.NamespaceURI.Substring("clr-namespace:".Length).Split(new char[] { ';' }, 2);
            return Type.GetType(parts[0] + "." + element.LocalName + ", " + parts[1].Substring("Assembly=".Length), true);
        }
    }
}
