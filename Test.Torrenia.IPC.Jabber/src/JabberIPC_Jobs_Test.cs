using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using agsXMPP;
using agsXMPP.protocol.client;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using Newtonsoft.Json.Linq;
using Torrenia.IPC.Jabber;
using Torrenia.IPC.Jabber.Exceptions;

namespace Test___Torrenia.IPC.Jabber
{
	/// <summary>
	/// One test a job, against the server that server/start brings up; it keeps its accounts, so
	/// each test makes new names.
	/// </summary>
	[TestClass]
	public class JabberIPC_Jobs_Test
	{
		private const string host = "chat.example";
		private const int timeout = 10000;

		private static string NewUser()
		{
			return "u" + Guid.NewGuid().ToString("N");
		}

		// An account of the stand-in client itself; echo makes it answer each chat message with its
		// body, as the program that answers requests does.
		private static XmppClientConnection Peer(string user, bool echo)
		{
			var peer = new XmppClientConnection(host) { RegisterAccount = true };
			if (echo)
				peer.OnMessage += (sender, msg) =>
					peer.Send(new Message(msg.From.ToString(), MessageType.chat, msg.Body));
			peer.Open(user, "secret", "peer");
			return peer;
		}

		[TestMethod]
		public void LoginRegistersANewAccountAndRefusesAWrongPassword()
		{
			string user = NewUser();
			new JabberIPC(host, user, "secret");
			new JabberIPC(host, user, "secret");
			Assert.ThrowsExactly<AuthorizationException>(() => new JabberIPC(host, user, "wrong"));
		}

		[TestMethod]
		public void OneWayMessageRaisesOnMessageWithSenderAndContent()
		{
			string sender = NewUser(), receiver = NewUser();
			var a = new JabberIPC(host, sender, "secret", "resA");
			var b = new JabberIPC(host, receiver, "secret");
			var received = new TaskCompletionSource<object[]>();
			b.OnMessage += (user, resource, content) => received.TrySetResult(new[] { user, resource, content });

			a.SendOneWayMessage(receiver, new { One = "One", Two = 2 });

			Assert.IsTrue(received.Task.Wait(timeout));
			Assert.AreEqual(sender, received.Task.Result[0]);
			Assert.AreEqual("resA", received.Task.Result[1]);
			var content = (JObject)received.Task.Result[2];
			Assert.AreEqual("One", (string)content["One"]);
			Assert.AreEqual(2, (int)content["Two"]);
		}

		[TestMethod]
		public void SendMessageReturnsTheReplyBlockingAndThroughTheCallback()
		{
			string echo = NewUser();
			Peer(echo, true);
			var client = new JabberIPC(host, NewUser(), "secret");

			var reply = Task.Run(() => client.SendMessage<int[]>(echo, new[] { 1, 2, 3 }));
			Assert.IsTrue(reply.Wait(timeout));
			CollectionAssert.AreEqual(new[] { 1, 2, 3 }, reply.Result);

			var called = new TaskCompletionSource<string>();
			client.SendMessage<string>(echo, "text", value => called.SetResult(value));
			Assert.IsTrue(called.Task.Wait(timeout));
			Assert.AreEqual("text", called.Task.Result);

			// The server bounces a request to a missing account: SendMessage throws, and the callback
			// overload drops it.
			string missing = NewUser();
			client.SendMessage<int>(missing, 1, value => { });
			var bounced = Task.Run(() => client.SendMessage<int>(missing, 1));
			Assert.ThrowsExactly<AggregateException>(() => bounced.Wait(timeout));
		}

		[TestMethod]
		public void OnMessageIsRaisedOnlyForJsonBodies()
		{
			string receiver = NewUser(), to = receiver + "@" + host;
			var b = new JabberIPC(host, receiver, "secret");
			var contents = new List<object>();
			var raised = new CountdownEvent(2);
			b.OnMessage += (user, resource, content) => { contents.Add(content); raised.Signal(); };

			var sender = Peer(NewUser(), false);
			sender.Send(new Message(to, MessageType.chat, "plain text"));
			// A chat message without a body, such as a typing notification.
			sender.Send(new Message(new XElement("message", new XAttribute("to", to), new XAttribute("type", "chat"))));
			// A request raises its JSON without the handle.
			sender.Send(new Message(to, MessageType.chat, "{" + Guid.NewGuid() + "}||[1]"));
			sender.Send(new Message(to, MessageType.chat, "[2]"));

			Assert.IsTrue(raised.Wait(timeout));
			Assert.AreEqual(1, (int)((JArray)contents[0])[0]);
			Assert.AreEqual(2, (int)((JArray)contents[1])[0]);
		}
	}
}
