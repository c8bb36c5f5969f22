using System;
using System.Threading;
using agsXMPP;
using agsXMPP.protocol.client;
using agsXMPP.Xml.Dom;
using Newtonsoft.Json;
using System.Collections.Generic;
using Torrenia.IPC.Jabber.Exceptions;

namespace Torrenia.IPC.Jabber
{
    public class JabberIPC
    {
        XmppClientConnection _jabberClient;
        private string _host;
        private AutoResetEvent _aur;
        private Dictionary<Guid, AutoResetEvent> _handles;
        private Dictionary<Guid, String> _responses;
        private Dictionary<Guid, String> _peers;


        public event MessageRecievedHandler OnMessage;

        public JabberIPC(string host, string user, string password)
            : this(host, user, password, Environment.MachineName)
        {
        }

        public JabberIPC(string host, string user, string password, string resource)
        {
            _host = host;
            _jabberClient = new XmppClientConnection(host);

            _jabberClient.OnRegisterError += new XmppElementHandler(jabberClient_OnRegisterError);
            _jabberClient.OnRegistered += new ObjectHandler(jabberClient_OnRegistered);
            _jabberClient.OnAuthError += new XmppElementHandler(jabberClient_OnAuthError);
            _jabberClient.OnLogin += new ObjectHandler(jabberClient_OnLogin);
            _jabberClient.OnMessage += new agsXMPP.protocol.client.MessageHandler(jabberClient_OnMessage);

            _jabberClient.OnError += new ErrorHandler(jabberClient_OnError);

            _handles = new Dictionary<Guid, AutoResetEvent>();
            _responses = new Dictionary<Guid, String>();
            _peers = new Dictionary<Guid, String>();

            _aur = new AutoResetEvent(false);

            // Login is tried first. On an authorization failure the account is registered and
            // opened again, and if registration also fails the original authorization exception is
            // rethrown.
            try
            {
                _jabberClient.Open(user, password, resource);
            }
            catch (AuthorizationException e)
            {
                try
                {
                    _jabberClient.RegisterAccount = true;
                    _jabberClient.Open(user, password, resource);
                }
                catch (RegistrationException)
                {
                    throw e;
                }
            }

            // The constructor blocks until login, registration or one of their errors signals the
            // event.
            _aur.WaitOne();
        }

        ~JabberIPC()
        {
            _jabberClient.Close();
        }

        void jabberClient_OnError(object sender, Exception ex)
        {
            throw ex;
        }

        public void SendOneWayMessage(string to, object content)
        {
            string str = JsonConvert.SerializeObject(content);

            // A bare name gets the host appended, so "bob" becomes "bob@" plus the host.
            if (!to.Contains("@"))
                to = to + "@" + this._host;

            Message msg = new Message(to, MessageType.chat, str);

            this._jabberClient.Send(msg);
        }

        public void SendMessage<T>(string to, object content, Action<T> callback)
        {
            // The callback runs on a new thread, not the caller's.
            // Where SendMessage throws (the request came back with an error) nothing there could
            // catch it, so no callback is made.
            new Thread(() =>
            {
                T reply;
                try
                {
                    reply = this.SendMessage<T>(to, content);
                }
                catch (Exception)
                {
                    return;
                }
                callback(reply);
            }).Start();
        }

        public T SendMessage<T>(string to, object content)
        {
            Guid handle = Guid.NewGuid();

            // The doubled braces give literal braces, so the body is "{guid}||json": 38 characters
            // of handle, 2 of separator, then the JSON.
            string str = String.Format("{{{0}}}||{1}",
                handle, JsonConvert.SerializeObject(content));

            if (!to.Contains("@"))
                to = to + "@" + this._host;

            Message msg = new Message(to, MessageType.chat, str);

            var aur = new AutoResetEvent(false);
            // The bare JID is stored so a reply from any resource of the addressee matches.
            // The receive thread uses the three tables too, so each use of them locks _handles.
            lock (_handles)
            {
                _peers.Add(handle, new Jid(to).Bare);
                _handles.Add(handle, aur);
            }

            _jabberClient.Send(msg);

            // This blocks until the matching reply arrives and has no timeout.
            // An error from the peer releases it too.
            aur.WaitOne();

            string response;
            lock (_handles)
            {
                _handles.Remove(handle);
                _peers.Remove(handle);

                // The reply was stored before the handle was signalled, so it is present here.
                // An error from the peer stored null.
                response = _responses[handle];


                _responses.Remove(handle);
            }

            if (response == null)
                throw new Exception("The request to " + to + " came back with an error");

            return JsonConvert.DeserializeObject<T>(response);
        }

        void jabberClient_OnMessage(object sender, Message msg)
        {
            // A chat message without a body, such as a typing notification, has nothing to raise.
            if ((msg.Type == MessageType.chat || msg.Type == MessageType.groupchat) && msg.Body != null)
            {
                string content = msg.Body;

                // A request body starts with a braced Guid, which is 38 characters, so "||" at
                // index 38 marks a possible reply and the payload starts at index 40.
                if (content.IndexOf("||") == 38)
                {
                    Guid handle;
                    try
                    {
                        handle = new Guid(content.Substring(0, 38));
                    }
                    catch (FormatException)
                    {
                        // Guid.Empty never matches a pending request, because handles come from
                        // Guid.NewGuid.
                        handle = Guid.Empty;
                    }
                    content = content.Substring(40);

                    string peer;
                    // A reply is accepted only for a pending handle, only from the bare JID the
                    // request went to (case-insensitive), and only once per handle.
                    lock (_handles)
                        if (_peers.TryGetValue(handle, out peer)
                            && msg.From != null
                            && String.Equals(peer, msg.From.Bare, StringComparison.OrdinalIgnoreCase)
                            && !_responses.ContainsKey(handle)
                            && _handles.ContainsKey(handle))
                        {
                            _responses.Add(handle, content);
                            _handles[handle].Set();
                        }
                }

                // Every chat message is raised, including replies. Bodies that do not deserialize
                // as JSON are dropped by the empty catch.
                // A request or a reply raises its JSON without the handle.
                if (OnMessage != null)
                {
                    try
                    {
                        object objContent = JsonConvert.DeserializeObject(content);
                        OnMessage(msg.From.User, msg.From.Resource, objContent);
                    }
                    catch {}
                }
            }
            else if (msg.Type == MessageType.error && msg.From != null)
            {
                // An error (the server's bounce of a message to a missing account, say) is not
                // thrown on the receive thread: it releases each request pending to its sender,
                // with null for a reply, and SendMessage throws.
                lock (_handles)
                    foreach (KeyValuePair<Guid, String> pending in _peers)
                        if (String.Equals(pending.Value, msg.From.Bare, StringComparison.OrdinalIgnoreCase)
                            && !_responses.ContainsKey(pending.Key))
                        {
                            _responses.Add(pending.Key, null);
                            _handles[pending.Key].Set();
                        }
            }
        }

        void jabberClient_OnLogin(object sender)
        {
            this._aur.Set();
        }

        void jabberClient_OnAuthError(object sender, Element e)
        {
            // The event is signalled before throwing so the waiting constructor is released.
            this._aur.Set();
            throw new AuthorizationException("Could not authorize");
        }

        void jabberClient_OnRegistered(object sender)
        {
            this._aur.Set();
        }

        void jabberClient_OnRegisterError(object sender, Element e)
        {
            // The event is signalled before throwing so the waiting constructor is released.
            this._aur.Set();
            throw new RegistrationException("Could not register");
        }

    }

    public delegate void MessageRecievedHandler(string user, string resource, object content);

}
