using System;

namespace DaldaRa
{
    /// <summary>
    /// Processes a PCM media, containing the state of the process.
    /// </summary>
    public class ProcessMediaResult
    {
        /// <summary>
        /// Gets state of the process.
        /// </summary>
        public ProcessMediaState State { get; private set; }
        /// <summary>
        /// Gets a short message regarding result set and the problems that occured during a process.
        /// </summary>
        public string CustomMessage { get; private set; }
        /// <summary>
        /// Gets the exception that occured during the process. Could be null.
        /// </summary>
        public Exception Exception { get; private set; }

        /// <summary>
        /// Creates a result set indicating an exception that occured during a process.
        /// </summary>
        /// <param name="ex">Exception that occured during the process.</param>
        /// <param name="message">A short message describing the situation.</param>
        /// <returns>A ProcessMediaResult instance whose State property is ProcessMediaState.ExceptionOccured.</returns>
        public static ProcessMediaResult CreateException(Exception ex, string message)
        {
            // Exception and message are stored as given; either may be null.
            return new ProcessMediaResult { CustomMessage = message, Exception = ex, State = ProcessMediaState.ExceptionOccured };
        }

        /// <summary>
        /// Creates a result set that process was completed successfuly.
        /// </summary>
        /// <returns>A ProcessMediaResult instance whose State property is ProcessMediaState.Ok.</returns>
        public static ProcessMediaResult CreateOK()
        {
            // The no-argument form gives an empty message, not null, so callers can read
            // CustomMessage without a null check.
            return CreateOK(string.Empty);
        }

        /// <summary>
        /// Creates a result set that process was completed successfuly.
        /// </summary>
        /// <param name="message">A short message describing the successful result.</param>
        /// <returns>A ProcessMediaResult instance whose State property is ProcessMediaState.Ok.</returns>
        public static ProcessMediaResult CreateOK(string message)
        {
            // Exception is always null for an Ok result.
            return new ProcessMediaResult { CustomMessage = message, State = ProcessMediaState.Ok };
        }

        /// <summary>
        /// Creates a result set that process was terminated but there was not any specific exception that occured.
        /// </summary>
        /// <param name="message">A short message describing the situation.</param>
        /// <returns>A ProcessMediaResult instance whose State property is ProcessMediaState.Failed.</returns>
        public static ProcessMediaResult CreateFailed(string message)
        {
            // A failure with no exception; Exception stays null.
            return CreateFailed(message, null);
        }

        /// <summary>
        /// Creates a result set that process was terminated because of a handled exception.
        /// </summary>
        /// <param name="message">A short message describing the situation.</param>
        /// <param name="ex">Exception that occured during the process. Could be null.</param>
        /// <returns>A ProcessMediaResult instance whose State property is ProcessMediaState.Failed.</returns>
        public static ProcessMediaResult CreateFailed(string message, Exception ex)
        {
            // Failed differs from ExceptionOccured only by State; both may carry an exception.
            return new ProcessMediaResult { CustomMessage = message, Exception = ex, State = ProcessMediaState.Failed };
        }

        /// <summary>
        /// Creates a result set that input stream containing data with an unsupported audio format.
        /// </summary>
        /// <param name="message">A short message describing the situation.</param>
        /// <returns>A ProcessMediaResult instance whose State property is ProcessMediaState.FormatError.</returns>
        public static ProcessMediaResult CreateFormatError(string message)
        {
            // Exception is always null for a format error.
            return new ProcessMediaResult { CustomMessage = message, State = ProcessMediaState.FormatError };
        }
    }
}
