/*
 * Exception types for three failures: the audio device cannot be initialised, a save would not fit
 * on the target drive, and a save path has an extension with no writer.
 */
using System;

namespace Minolio.EdicPlayer {
    class AudioDeviceProblemException : Exception {
        public AudioDeviceProblemException(String message)
            : base(message) { }
    }

    class InsufficientDiskSpaceException : Exception {
        public InsufficientDiskSpaceException(String message)
            : base(message) { }
    }

    class FileFormatIsNotSupportedException : Exception {
        public FileFormatIsNotSupportedException(String message, Exception innerException)
            : base(message, innerException) { }
    }
}
