/*
 * Two exception types that carry only a message; the tests expect AuthorizationException when
 * JabberIPC is given a wrong password.
 */
using System;

namespace Torrenia.IPC.Jabber.Exceptions
{
    public class AuthorizationException : Exception
    {
        public AuthorizationException(string message) : base(message) { }
    }

    public class RegistrationException : Exception
    {
        public RegistrationException(string message) : base(message) { }
    }
}
