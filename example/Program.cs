using System;
using System.Threading;
using Torrenia.IPC.Jabber;

// Two programs on chat.example: bob prints what he receives, alice sends him a one-way message.
var bob = new JabberIPC("chat.example", "example_bob", "secret");
var alice = new JabberIPC("chat.example", "example_alice", "secret");
var printed = new ManualResetEvent(false);
bob.OnMessage += (user, resource, content) =>
{
    Console.WriteLine($"{user}/{resource} sent: {content}");
    printed.Set();
};
alice.SendOneWayMessage("example_bob", new { Text = "Hello, Bob", Count = 1 });
return printed.WaitOne(10000) ? 0 : 1;
