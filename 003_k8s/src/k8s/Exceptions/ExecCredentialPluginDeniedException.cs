using System;

namespace k8s.Exceptions
{
    /// <summary>
    /// Thrown when an ExecCredentialPluginPolicy refuses to run a credential plugin command.
    /// </summary>
    public class ExecCredentialPluginDeniedException : Exception
    {
        public ExecCredentialPluginDeniedException(string command)
            : base($"Exec credential plugin command '{command}' is not allowed by the ExecCredentialPluginPolicy.")
        {
        }
    }
}
