using System;

namespace k8s.Exceptions
{
    /// <summary>
    /// Thrown when a kubeconfig is missing, or does not hold the context, cluster or user asked for.
    /// </summary>
    public class KubeConfigException : Exception
    {
        public KubeConfigException(string message)
            : base(message)
        {
        }
    }
}
