/*
 * RefreshingAWSCredentials calls GenerateNewCredentials or its async form whenever it needs keys.
 * That method gets the identity id, cached after the first request, and exchanges it for temporary
 * keys with an expiration time, which the base class uses to decide when to refresh. The identity
 * client signs with anonymous credentials, because GetId and GetCredentialsForIdentity are the
 * calls that obtain credentials in the first place.
 */
using Amazon.CognitoIdentity;
using Amazon.CognitoIdentity.Model;
using Amazon.Runtime;

namespace VELLAREN.Core.Metrics
{
    /// <summary>
    /// Temporary credentials of the program's anonymous identity in the identity pool: the
    /// identity id is asked for once, its credentials are renewed when they expire.
    /// </summary>
    public class MelnoRoCredentials : RefreshingAWSCredentials, IMelnoRoCredentials
    {
        private readonly IRegionManager regionManager;
        private readonly AmazonCognitoIdentityClient identityClient;
        /// <summary>
        /// A SemaphoreSlim is used instead of lock because the guarded section awaits. Concurrent
        /// callers are serialized, so only one GetId request is made.
        /// </summary>
        private readonly SemaphoreSlim identityLock = new SemaphoreSlim(1, 1);
        private string identityId;

        public MelnoRoCredentials(IRegionManager regionManager)
        {
            this.regionManager = regionManager;
            identityClient = new AmazonCognitoIdentityClient(new AnonymousAWSCredentials(), new AmazonCognitoIdentityConfig
            {
                ServiceURL = CloudSettings.ServiceUrl,
                RegionEndpoint = regionManager.GetRegionEndpoint()
            });
        }

        public string GetIdentityId()
        {
            // Task.Run runs the async body on the thread pool, so blocking on it does not wait on
            // the caller's synchronization context.
            return Task.Run(GetIdentityIdAsync).GetAwaiter().GetResult();
        }

        private async Task<string> GetIdentityIdAsync()
        {
            await identityLock.WaitAsync().ConfigureAwait(false);
            try
            {
                if (identityId == null)
                {
                    // Without a pool id this throws while identityId stays null, so a later call
                    // tries again.
                    var poolId = regionManager.GetIdentityPoolId()
                        ?? throw new InvalidOperationException("No identity pool is configured");
                    // The id is cached only after GetIdAsync succeeds.
                    identityId = (await identityClient.GetIdAsync(new GetIdRequest { IdentityPoolId = poolId }).ConfigureAwait(false)).IdentityId;
                }
                return identityId;
            }
            finally
            {
                identityLock.Release();
            }
        }

        protected override CredentialsRefreshState GenerateNewCredentials()
        {
            return Task.Run(GenerateNewCredentialsAsync).GetAwaiter().GetResult();
        }

        protected override async Task<CredentialsRefreshState> GenerateNewCredentialsAsync()
        {
            var id = await GetIdentityIdAsync().ConfigureAwait(false);
            var response = await identityClient.GetCredentialsForIdentityAsync(new GetCredentialsForIdentityRequest { IdentityId = id }).ConfigureAwait(false);
            var credentials = response.Credentials;
            // The expiration passes to the base class, which calls this method again once the keys
            // expire.
            return new CredentialsRefreshState(
                new ImmutableCredentials(credentials.AccessKeyId, credentials.SecretKey, credentials.SessionToken),
                credentials.Expiration);
        }
    }
}
