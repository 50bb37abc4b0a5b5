// Stand-in for MSXML2: the node list that the SOAP toolkit stand-in answers GetCurrentTime with.
namespace MSXML2
{
    public interface IXMLDOMNode
    {
        string text { get; }
    }

    public interface IXMLDOMNodeList
    {
        IXMLDOMNode this[int index] { get; }
    }

    class NodeList : IXMLDOMNodeList
    {
        readonly string[] texts;

        public NodeList(params string[] texts) { this.texts = texts; }

        public IXMLDOMNode this[int index] { get { return new Node(texts[index]); } }
    }

    class Node : IXMLDOMNode
    {
        public Node(string text) { this.text = text; }

        public string text { get; private set; }
    }
}
