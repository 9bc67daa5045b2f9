using Amazon.CognitoIdentity.Model;
using Amazon.Runtime;

namespace VELLAREN.Core.Metrics
{
    /// <summary>
    /// An interface for MelnoRoCredentials
    /// </summary>
    public interface IMelnoRoCredentials
    {
        /// <summary>
        /// Gets the Cognito Identity Id for the current credentials.
        /// </summary>
        /// <returns>Identity Id in the format region:GUID</returns>
        string GetIdentityId();
    }
}
