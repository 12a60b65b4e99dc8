using System;
using System.Security.Permissions;

namespace ApkLauncher.Internal {
    /// <summary>
    /// Serializable so the exception can cross AppDomain boundaries; no extra state needs
    /// serializing.
    /// </summary>
    [Serializable]
    sealed class CouldNotKillAndroidApplicationException : InvalidOperationException {
        internal CouldNotKillAndroidApplicationException(string message)
            : base(message) { }
    }

    [Serializable]
    sealed class ProcessIdNotFoundException : InvalidOperationException {
        internal ProcessIdNotFoundException(string message) : base(message) { }
    }
}
