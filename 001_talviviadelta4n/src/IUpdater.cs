using System.Collections.Generic;
using talvivia.schema.delta;

namespace talvivia.delta4n
{
  /// <summary>
  /// Strategy for managing the server by Deployer API. 
  /// This is intended to manage the compilation state of the server.
  /// An implementation should pay attention to which are added and
  /// removed from the engines.  This way, an update strategy could
  /// be built where changes in only these files cause recompilation.
  /// </summary>
  public interface IUpdater
  {
    /// <summary>
    /// Takes the current app-ID-to-engine map and returns the map that replaces it, with
    /// blacklisted apps excluded.
    /// </summary>
    Dictionary<string, IAppAndEngine> Do(Dictionary<string, IAppAndEngine> pMap, List<TSSDeltaApp> pAppList,
      IPythonEngineFactory pFactory, string pHostName, List<TSSDeltaApp> pBlackList);
  }
}
