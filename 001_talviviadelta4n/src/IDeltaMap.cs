using System.Collections.Generic;

// http://www.codeproject.com/KB/architecture/patterns.aspx?msg=2273299#xx2273299xx

namespace talvivia.delta4n
{
  /// <summary>
  /// Presented to host and deployer as app data communication.  Should be
  /// implemented with lazy loading.  Provide a .Save() supporting method if
  /// dirty flag is supported.
  /// As much as I hate to do it, I am replacing a previous design that
  /// either had way to few methods. The host and deployer are now allowed to
  /// read/write anything they want to this map to allow interopability as well
  /// as innovation. Such a loose design is a burden on the confined
  /// client/server API, but is only to an extent. The design is not loose
  /// without limitations.
  /// Keys under the "delta" root type are restricted and deployer will not try
  /// to modify some of it. The host is only allowed to modify the apps
  /// themselves, with Save(). If the key "delta" is missing, the map is
  /// considered unusable. Failed saves or writes should throw an exception as
  /// well. Deployer will check if "id" exists, but it will not set it. This
  /// must be done by the host. If possible, the host should set both so that
  /// it can be used by other managers.
  /// Example for 9999 app:
  /// delta._9999                                                TSSDeltaApp object
  /// delta.App._9999                                            TSSDeltaApp object
  /// delta._9999.Deployer._9999                                 Deployer status
  /// </summary>
  public interface IDeltaMap
  {
    /// <summary>
    /// Keys and Values are returned as lists, not as live views of the map.
    /// </summary>
    int          Count         {get;}
    List<string> Keys          {get;}
    List<object> Values        {get;}

    bool ContainsKey(string pKey);
    /// <summary>
    /// The generic overloads key items by their type T rather than by a string key.
    /// </summary>
    bool ContainsKey<T>();
    void Clear();
    void Add(string pKey, object pItem);
    void Add<T>(T pItem);
    object Get(string pKey);
    T Get<T>(string pKey);
    T Get<T>();
  }
}
