// Stand-in for the agsXMPP client library, which no registry serves: a small XMPP client (RFC 6120
// stream without TLS, XEP-0077 registration, SASL PLAIN, resource binding) with only the members
// that Torrenia.IPC.Jabber and its tests call.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using agsXMPP.protocol.client;
using agsXMPP.Xml.Dom;

namespace agsXMPP
{
    public delegate void ObjectHandler(object sender);
    public delegate void ErrorHandler(object sender, Exception ex);
    public delegate void XmppElementHandler(object sender, Element e);

    public class Jid
    {
        private readonly string _jid;

        public Jid(string jid) { _jid = jid; }

        public string User => _jid.Contains('@') ? _jid.Split('@')[0] : null;
        public string Resource => _jid.Contains('/') ? _jid.Substring(_jid.IndexOf('/') + 1) : null;
        public string Bare => _jid.Split('/')[0];

        public override string ToString() => _jid;
    }

    public class XmppClientConnection
    {
        private readonly string _server;
        private TcpClient _tcp;
        private XmlReader _reader;

        public bool RegisterAccount { get; set; }

        public event ObjectHandler OnLogin, OnRegistered;
        public event XmppElementHandler OnAuthError, OnRegisterError;
        public event MessageHandler OnMessage;
        public event ErrorHandler OnError;

        public XmppClientConnection(string server) { _server = server; }

        // The login events are raised on the caller's thread, and what their handlers throw leaves
        // Open; messages are raised afterwards on a background thread.
        public void Open(string user, string password, string resource)
        {
            try
            {
                Close();
                // The port is fixed at 5222 here, whereas agsXMPP takes it from the connection's
                // Port property, which defaults to 5222.
                _tcp = new TcpClient(_server, 5222);
                StartStream();
                XElement reply;
                if (RegisterAccount)
                {
                    XNamespace register = "jabber:iq:register";
                    reply = Iq(new XElement(register + "query",
                        new XElement(register + "username", user), new XElement(register + "password", password)));
                    if ((string)reply.Attribute("type") != "result")
                    {
                        OnRegisterError?.Invoke(this, new Element(reply));
                        return;
                    }
                    OnRegistered?.Invoke(this);
                }
                string plain = Convert.ToBase64String(Encoding.UTF8.GetBytes("\0" + user + "\0" + password));
                Write(new XElement(XName.Get("auth", "urn:ietf:params:xml:ns:xmpp-sasl"),
                    new XAttribute("mechanism", "PLAIN"), plain));
                reply = Read();
                if (reply.Name.LocalName != "success")
                {
                    OnAuthError?.Invoke(this, new Element(reply));
                    return;
                }
                StartStream();
                XNamespace bind = "urn:ietf:params:xml:ns:xmpp-bind";
                Iq(new XElement(bind + "bind", new XElement(bind + "resource", resource)));
                Write(new XElement("presence"));
            }
            catch (Exception ex) when (ex is IOException || ex is SocketException || ex is XmlException)
            {
                OnError?.Invoke(this, ex);
                return;
            }
            OnLogin?.Invoke(this);
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Send(Message msg)
        {
            Write(msg.X);
        }

        public void Close()
        {
            if (_tcp == null)
                return;
            try
            {
                Write("</stream:stream>");
            }
            catch (Exception) { }
            _tcp.Close();
        }

        private void Listen()
        {
            try
            {
                while (true)
                {
                    XElement stanza = Read();
                    // Only message stanzas reach a handler and all other stanzas are dropped,
                    // unlike agsXMPP, which also raises OnPresence and OnIq for them.
                    if (stanza.Name.LocalName == "message")
                        OnMessage?.Invoke(this, new Message(stanza));
                }
            }
            catch (Exception ex) when (ex is IOException || ex is XmlException || ex is ObjectDisposedException) { }
        }

        private void StartStream()
        {
            Write("<?xml version='1.0'?><stream:stream to='" + _server + "' xmlns='jabber:client'"
                + " xmlns:stream='http://etherx.jabber.org/streams' version='1.0'>");
            _reader = XmlReader.Create(_tcp.GetStream());
            Read(); // stream features
        }

        private XElement Iq(XElement query)
        {
            // Every request goes out with the same id and the next stanza read is taken as its
            // reply, whereas agsXMPP gives each iq its own id and matches replies by that id.
            Write(new XElement("iq", new XAttribute("type", "set"), new XAttribute("id", "iq"), query));
            return Read();
        }

        // Returns the next stanza; ReadSubtree stops at its end, so no data is awaited past it.
        private XElement Read()
        {
            while (_reader.Read())
            {
                if (_reader.NodeType == XmlNodeType.Element && _reader.Depth == 1)
                {
                    using (XmlReader stanza = _reader.ReadSubtree())
                        return XElement.Load(stanza);
                }
                if (_reader.NodeType == XmlNodeType.EndElement && _reader.Depth == 0)
                    break;
            }
            throw new IOException("The server ended the stream");
        }

        private void Write(XElement stanza)
        {
            Write(stanza.ToString(SaveOptions.DisableFormatting));
        }

        private void Write(string text)
        {
            lock (this)
                _tcp.GetStream().Write(Encoding.UTF8.GetBytes(text));
        }
    }
}

namespace agsXMPP.Xml.Dom
{
    public class Element
    {
        public readonly XElement X;

        public Element(XElement x) { X = x; }
    }
}

namespace agsXMPP.protocol.client
{
    public enum MessageType { normal, chat, groupchat, headline, error }

    public delegate void MessageHandler(object sender, Message msg);

    public class Message : Element
    {
        public Message(XElement x) : base(x) { }

        public Message(string to, MessageType type, string body)
            : base(new XElement("message", new XAttribute("to", to), new XAttribute("type", type),
                new XElement("body", body))) { }

        public MessageType Type =>
            Enum.TryParse((string)X.Attribute("type"), out MessageType type) ? type : MessageType.normal;
        public string Body => (string)X.Element(X.Name.Namespace + "body");
        public Jid From => X.Attribute("from") == null ? null : new Jid((string)X.Attribute("from"));
    }
}
