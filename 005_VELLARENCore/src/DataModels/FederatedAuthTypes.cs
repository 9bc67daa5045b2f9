namespace VELLAREN.Core.DataModels
{
    /// <summary>
    /// Enumeration containing the different federated auth types.
    /// </summary>
    public enum FederatedAuthTypes
    {
        /// <summary>
        /// Indicates no federated auth type is in use.
        /// </summary>
        None,
        /// <summary>
        /// Indicates SAML federated auth type is in use.
        /// </summary>
        Saml
    }
}
