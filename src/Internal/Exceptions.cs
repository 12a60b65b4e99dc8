/*
 * Declares two serializable InvalidOperationException subtypes, one for failing to kill an Android
 * application and one for a process id that was not found. Each has an internal message
 * constructor and a private constructor that serialization uses to rebuild the exception.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace ApkLauncher.Internal {
    [Serializable]
    sealed class CouldNotKillAndroidApplicationException : InvalidOperationException {
        internal CouldNotKillAndroidApplicationException(string message)
            : base(message) { }
        private CouldNotKillAndroidApplicationException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }
    }

    [Serializable]
    sealed class ProcessIdNotFoundException : InvalidOperationException {
        internal ProcessIdNotFoundException(string message) : base(message) { }
        private ProcessIdNotFoundException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
