namespace talvivia.delta4n
{
    /// <summary>
    /// Provides access to all syncronization API components based on options
    /// provided to the constructor.  Should be a proxy for an actual
    /// implementation and generally provide the following behaviors:
    /// 
    /// 1. Create and life cycle sync components.
    /// 2. Loading of resources to the cache
    /// 3. Managed cleanup of plugin directory
    /// </summary>
    public interface IHost
    {
        /// <summary>
        /// The shared map through which the host and the deployer exchange app data.
        /// </summary>
        IDeltaMap Delta {get;}
    }
}
