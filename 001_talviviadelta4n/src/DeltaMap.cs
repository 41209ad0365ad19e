using System;
using System.Collections.Generic;

namespace talvivia.delta4n {

  /// <summary>
  /// Container for Runtime objects
  /// </summary>
  /// <inheritdoc cref = "IDeltaMap" /> 
  public class DeltaMap : IDeltaMap {

    /// <summary> container that holds object references </summary>
    protected Dictionary<string, object> mMap;

    /// <summary>
    /// Construct a new object
    /// </summary>
    public DeltaMap() {
      // Keys are plain strings, and the generic overloads use typeof(T).FullName as the key, so
      // Add<IConfig>(x) and Add("talvivia.delta4n.IConfig", x) address the same slot.
      mMap = new Dictionary<string, object>();
    }

    /// <summary> Get the number of objects in the container </summary>
    public int Count
    {
      get { return mMap.Count; }
    }

    /// <summary> Return the list of keys located in the container </summary>
    public List<string> Keys
    {
      // Returns a snapshot copy, so callers may iterate it while the map is changed without an
      // enumeration error.
      get { return new List<string>(mMap.Keys); }
    }

    /// <summary> Return the list of objects located in the container </summary>
    public List<Object> Values
    {
      get { return new List<Object>(mMap.Values); }
    }

    /// <inheritdoc cref = "IDeltaMap.ContainsKey(string)" /> 
    public bool ContainsKey(string pKey) {
      return mMap.ContainsKey(pKey);
    }

    /// <inheritdoc cref="IDeltaMap.ContainsKey{T}()" /> 
    public bool ContainsKey<T>() {
      return ContainsKey(typeof(T).FullName);
    }


    /// <inheritdoc cref="IDeltaMap.Clear" /> 
    public void Clear() {
      mMap.Clear();
    }

    /// <inheritdoc cref="IDeltaMap.Add(string, object)" /> 
    public void Add(string pKey, object pItem) {
      // Throws ArgumentException on a duplicate key and ArgumentNullException on a null key;
      // entries are never silently replaced.
      mMap.Add(pKey, pItem);
    }

    /// <inheritdoc cref="IDeltaMap.Add{T}(T)" /> 
    public void Add<T>(T pItem) {
      // The key is the static type argument, not the runtime type, so an object added as an
      // interface is found only through that interface.
      mMap.Add(typeof(T).FullName, pItem);
    }

    /// <inheritdoc cref="IDeltaMap.Get(string)" /> 
    public object Get(string pKey) {
      object item = null;

      // A missing key yields null instead of throwing, so null cannot tell "absent" apart from
      // "stored as null".
      if(!mMap.TryGetValue(pKey, out item))
        return null;

      return item;
    }

    /// <inheritdoc cref="IDeltaMap.Get{T}(string)" /> 
    public T Get<T>(string pKey) {
      object item = null;

      if(!mMap.TryGetValue(pKey, out item))
        return default(T);

      // The cast throws InvalidCastException when the stored object is not a T; a missing key
      // gives default(T), e.g. 0 for int.
      return (T) item;
    }

    /// <inheritdoc cref="IDeltaMap.Get{T}()" /> 
    public T Get<T>() {
      return Get<T>(typeof(T).FullName);
    }
  }
}
