/*
 * Sends an int, an int array, a struct and a class instance through JabberIPC.SendOneWayMessage to
 * one fixed account, one value per test. Initialize builds a new client before each test method
 * runs, and Cleanup does nothing afterwards.
 */
using Microsoft.VisualStudio.TestTools.UnitTesting;

using Torrenia.IPC.Jabber;

namespace Test___Torrenia.IPC.Jabber
{
	/// <summary>
	/// Each test only checks that SendOneWayMessage completes without throwing; nothing asserts what
	/// the debug account receives.
	/// </summary>
	[TestClassAttribute]
	public class JabberIPC_Test
	{
		/// <summary>
		/// Every test sends to this one recipient.
		/// </summary>
		private const string debugAccount = "debug_user@chat.example";

		public JabberIPC m_client;

		private TestContext testContext;
		/// <summary>
		/// MSTest sets this property on the test class instance before tests run.
		/// </summary>
		public TestContext TestContext
		{
			get { return this.testContext; }
			set { this.testContext = value; }
		}

		[TestInitialize()]
		public void Initialize()
		{
			// If this constructor throws, the test fails before its own body runs.
			m_client = new JabberIPC("chat.example", "test_user", "<password>");
		}

		[TestCleanup()]
		public void Cleanup()
		{
		}

		private struct TestStruct
		{
			private string _one;
			private int _two;

			public string One
			{
				get { return _one; }
				set { _one = value; }
			}
			public int Two
			{
				get { return _two; }
				set { _two = value; }
			}
		}

		private class TestClass
		{
			private string _a;
			private int _b;
			public string A
			{
				get { return _a; }
				set { _a = value; }
			}
			public int B
			{
				get { return _b; }
				set { _b = value; }
			}
		}

		[TestMethod]
		public void SendInt()
		{
			m_client.SendOneWayMessage(debugAccount, 123);
		}

		[TestMethod]
		public void SendArrayOfInt()
		{
			// Covers a collection argument rather than a single scalar.
			m_client.SendOneWayMessage(debugAccount, new int[] { 1, 2, 3 });
		}

		[TestMethod]
		public void SendStruct()
		{
			// TestStruct and TestClass are private nested types, so SendOneWayMessage reaches them
			// only as values passed in.
			TestStruct test = new TestStruct { One="One", Two=2 };
			m_client.SendOneWayMessage(debugAccount, test);
		}

		[TestMethod]
		public void SendClass()
		{
			TestClass test = new TestClass { A="A", B=1 };
			// Unlike SendStruct, this passes a reference-type instance.
			m_client.SendOneWayMessage(debugAccount, test);
		}
	}
}
