// Stand-in for Windows.Data.Xml.Dom (WinRT, not served here), over System.Xml.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Windows.Data.Xml.Dom
{
    public interface IXmlNode
    {
        IEnumerable<IXmlNode> Attributes { get; }
        IXmlNode FirstChild { get; }
        object NodeValue { get; }
    }

    public sealed class XmlDocument
    {
        private System.Xml.XmlDocument m_doc = new System.Xml.XmlDocument();

        public void LoadXml(string a_xml)
        {
            m_doc.LoadXml(a_xml);
        }

        public XmlNodeList GetElementsByTagName(string a_tagName)
        {
            return new XmlNodeList(m_doc.GetElementsByTagName(a_tagName).Cast<System.Xml.XmlNode>().Select(XmlNode.Wrap));
        }
    }

    public sealed class XmlNodeList : IEnumerable<IXmlNode>
    {
        private List<IXmlNode> m_nodes;

        internal XmlNodeList(IEnumerable<IXmlNode> a_nodes)
        {
            m_nodes = a_nodes.ToList();
        }

        public int Count { get { return m_nodes.Count; } }

        public IEnumerator<IXmlNode> GetEnumerator() { return m_nodes.GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    internal sealed class XmlNode : IXmlNode
    {
        private System.Xml.XmlNode m_node;

        public static IXmlNode Wrap(System.Xml.XmlNode a_node)
        {
            return a_node == null ? null : new XmlNode { m_node = a_node };
        }

        public IEnumerable<IXmlNode> Attributes
        {
            get { return m_node.Attributes == null ? Enumerable.Empty<IXmlNode>() : m_node.Attributes.Cast<System.Xml.XmlNode>().Select(Wrap); }
        }

        public IXmlNode FirstChild { get { return Wrap(m_node.FirstChild); } }

        public object NodeValue { get { return m_node.Value; } }
    }
}
