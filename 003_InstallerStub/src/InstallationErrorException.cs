/*
 * Defines an exception that carries an integer result code from a script along with the usual
 * message; the constructor taking an inner exception leaves that code at zero.
 */
using System;

namespace InstallerStub
{
    public class InstallationErrorException : Exception
    {
        public int ScriptHResult { get; }
        public InstallationErrorException(int scriptHResult)
        {
            ScriptHResult = scriptHResult;
        }
        public InstallationErrorException(int scriptHResult, string message)
            : base(message)
        {
            ScriptHResult = scriptHResult;
        }
        public InstallationErrorException(string message, Exception inner)
        : base(message, inner)
        {
        }
    }
}
