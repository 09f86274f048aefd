// Stand-in for Sitecore's configuration: builds objects from the <sitecore> parts of App_Config/Include/*.config beside the program.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Configuration.Provider;
using System.IO;
using System.Linq;
using System.Xml;

namespace Sitecore.Configuration
{
    public static class Factory
    {
        private static readonly List<XmlDocument> documents = Directory
            .GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Config", "Include"), "*.config")
            .OrderBy(file => file)
            .Select(file =>
            {
                var document = new XmlDocument();
                document.Load(file);
                return document;
            })
            .ToList();

        /// <summary>
        /// Returns the node from the first file, in name order, that has it. Sitecore instead
        /// merges all include files into one configuration, where later files can patch earlier
        /// ones.
        /// </summary>
        public static XmlNode GetConfigNode(string path)
        {
            return documents
                .Select(document => document.SelectSingleNode("/configuration/sitecore/" + path))
                .FirstOrDefault(node => node != null);
        }

        public static object CreateObject(string path, bool assert)
        {
            var node = GetConfigNode(path);

            if (node == null && assert)
            {
                throw new InvalidOperationException("Could not find configuration node: " + path);
            }

            return node == null ? null : CreateObject((XmlElement)node);
        }

        private static object CreateObject(XmlElement node)
        {
            if (node.HasAttribute("ref"))
            {
                return CreateObject(node.GetAttribute("ref"), true);
            }

            var type = Type.GetType(node.GetAttribute("type"), true);
            var children = node.ChildNodes.OfType<XmlElement>().ToList();
            var parameters = children
                .Where(child => child.Name == "param")
                .Select(child => IsObject(child) ? CreateObject(child) : child.InnerText)
                .ToArray();
            var result = Activator.CreateInstance(type, parameters);

            foreach (var child in children.Where(child => child.Name != "param"))
            {
                var property = type.GetProperty(child.Name);
                property.SetValue(result, IsObject(child) ? CreateObject(child) : TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString(child.InnerText));
            }

            return result;
        }

        private static bool IsObject(XmlElement node)
        {
            return node.HasAttribute("type") || node.HasAttribute("ref");
        }
    }

    public class ProviderHelper<TProvider, TCollection> where TProvider : ProviderBase where TCollection : ProviderCollection
    {
        public ProviderHelper(string configPath)
        {
            var section = (XmlElement)Factory.GetConfigNode(configPath);
            var node = (XmlElement)section.SelectSingleNode("providers/add[@name='" + section.GetAttribute("defaultProvider") + "']");

            this.Provider = (TProvider)Activator.CreateInstance(Type.GetType(node.GetAttribute("type"), true));
            this.Provider.Initialize(node.GetAttribute("name"), new NameValueCollection());
        }

        public TProvider Provider { get; }
    }
}

namespace Sitecore.Xdb.Configuration
{
    public static class XdbSettings
    {
        public static bool Enabled => bool.Parse(((XmlElement)Sitecore.Configuration.Factory.GetConfigNode("settings/setting[@name='Xdb.Enabled']")).GetAttribute("value"));
    }
}
