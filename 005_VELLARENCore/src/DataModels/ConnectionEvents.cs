/*
 * Event argument and data classes passed between the connection, profile and preferences code,
 * spread over three namespaces. Most are plain holders filled by a constructor or by setters.
 * Credentials, ProfileListChangedEventArgs and ExceptionEventArgs expose only getters, so they
 * cannot change after creation. Of the three preference exceptions, the save and load ones take an
 * optional inner exception, and only the save one records a file path.
 */
using VELLAREN.Core.Metadata;

namespace VELLAREN.Core.DataModels
{
    public class ConnectionStateEvent : EventArgs
    {
        public ConnectionState ConnectionState { get; set; }
        public Exception Exception { get; set; }

        /// <summary>
        /// Exception defaults to null for a state change that carries no error.
        /// </summary>
        public ConnectionStateEvent(ConnectionState connectionState, Exception exception = null)
        {
            ConnectionState = connectionState;
            Exception = exception;
        }

        public override string ToString()
        {
            // A null Exception prints as an empty message instead of throwing.
            return $"ConnectionState: {ConnectionState}, Exception: {Exception?.Message}";
        }
    }

    public class BannerMessageEvent : EventArgs
    {
        /// <summary>The banner text, null when it could not be parsed.</summary>
        public string BannerMessage { get; set; }
        public Exception Exception { get; set; }
    }

    public class NonFatalErrorEvent : EventArgs
    {
        public Exception Exception { get; set; }

        public NonFatalErrorEvent(Exception exception)
        {
            Exception = exception;
        }
    }

    public class Credentials
    {
        public string Username { get; }
        public string Password { get; }
        /// <summary>The MFA code or the answer to the server's challenge, if any.</summary>
        public string ChallengeResponse { get; }

        /// <summary>
        /// challengeResponse stays null when it is not passed.
        /// </summary>
        public Credentials(string username, string password, string challengeResponse = null)
        {
            Username = username;
            Password = password;
            ChallengeResponse = challengeResponse;
        }
    }

    public class MFATaskArgs
    {
        public bool ShouldChallenge { get; set; }
        public string ChallengeText { get; set; }
        /// <summary>"1" when the answer may be shown as typed, "0" when it must be hidden.</summary>
        public string ChallengeEcho { get; set; }
    }

    /// <summary>What is known about a connection once it is up.</summary>
    public class ConnectionMetadata
    {
        public OvpnConnectionProfile Profile { get; set; }
        public DateTime? ConnectedSince { get; set; }
        public string LocalIpv4Address { get; set; }
        public string RemoteAddress { get; set; }
        public long BytesIn { get; set; }
        public long BytesOut { get; set; }
    }
}

namespace VELLAREN.Core
{
    public class ProfileListChangedEventArgs : EventArgs
    {
        public enum ProfileOperation
        {
            /// <summary>
            /// Add and Remove are aliases with the same values as AddProfile and DeleteProfile, so
            /// either name matches in comparisons. One switch cannot list both names of a value,
            /// and ToString of such a value may print either name.
            /// </summary>
            AddProfile,
            DeleteProfile,
            Add = AddProfile,
            Remove = DeleteProfile
        }

        public ProfileOperation Operation { get; }
        public OvpnConnectionProfile Profile { get; }

        public ProfileListChangedEventArgs(ProfileOperation operation, OvpnConnectionProfile profile)
        {
            Operation = operation;
            Profile = profile;
        }
    }
}

namespace VELLAREN.Core.Preferences
{
    public class ExceptionEventArgs : EventArgs
    {
        public Exception EventException { get; }

        public ExceptionEventArgs(Exception eventException)
        {
            EventException = eventException;
        }
    }

    public class SavePreferencesToFileException : Exception
    {
        public string FilePath { get; }

        /// <summary>
        /// Keeps the path given at creation alongside the message and the optional inner exception.
        /// </summary>
        public SavePreferencesToFileException(string message, string filePath, Exception inner = null) : base(message, inner)
        {
            FilePath = filePath;
        }
    }

    public class LoadPreferencesFromFileException : Exception
    {
        public LoadPreferencesFromFileException(string message, Exception inner = null) : base(message, inner) { }
    }

    public class UnsupportedPreferencesSchemaVersionException : Exception
    {
        public UnsupportedPreferencesSchemaVersionException(string message) : base(message) { }
    }
}
