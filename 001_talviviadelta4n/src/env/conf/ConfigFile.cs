using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace talvivia.delta4n.env.conf
{
  /// <summary>
  /// Holds one XML-serialized settings object and reloads it when the file is changed by something
  /// other than this instance.
  /// </summary>
  public class ConfigFile<T> : IDisposable where T:new()
  {
    protected string mPath;
    protected T mConfig;

    protected FileSystemWatcher mWatcher;
    protected bool mbJustWrote;

    public ConfigFile(string pPath)
    {
      this.mPath    = pPath;
      // The watcher is created here and raises events from then on, possibly before Init has
      // loaded a config.
      this.mWatcher = CreateWatcher(pPath, new FileSystemEventHandler(HandleChanged));
    }

    public string Path
    {
      get {return mPath;}
    }
    
    public T Config
    {
      get { return this.mConfig; }
      set { this.mConfig = value; }
    }

    /// <summary>
    /// A missing file yields a default T in memory only; nothing is written until Write is called.
    /// </summary>
    public void Init()
    {
      if (this.Exists())
        this.Read();
      else
        this.Create();
    }

    public bool Exists()
    {
      return File.Exists(this.mPath);
    }
    
    public void Create()
    {
      this.mConfig = new T();
    }

    public void Write()
    {
      try
      {
        // Set before writing so the change event caused by our own write is not read back as an
        // outside edit.
        this.mbJustWrote = true;
        Write(this.Path, this.mConfig);
      }
      catch (Exception)
      {
        // Reset on failure so the next outside change is not ignored.
        this.mbJustWrote = false;
        throw;
      }
    }

    public void Read()
    {
      this.mConfig = Read(this.Path);
    }

    protected void HandleChanged(object pSender, FileSystemEventArgs pArgs)
    {
      // Runs on a watcher thread; a single write can raise more than one Changed event, and only
      // the first of them is skipped. A file caught in the middle of an outside write does not
      // parse; the settings read before stay until the event that ends that write.
      if (!this.mbJustWrote)
      {
        try { this.Read(); }
        catch (Exception) { }
      }
      
      this.mbJustWrote = false;
    }

    #region IDisposable Members
    
    public void Dispose()
    {
      FileSystemWatcher watcher = this.mWatcher;
      if (watcher != null)
      {
        watcher.Changed -= new FileSystemEventHandler(HandleChanged);
        watcher.Dispose();
        this.mWatcher = null;
      }
    }

    #endregion

    internal static T Read(string pPath)
    {
      using (XmlTextReader r = new XmlTextReader(pPath))
      {
        // Disabling the resolver stops external DTDs and entities from being fetched while the
        // file is parsed.
        r.XmlResolver = null;
        XmlSerializer s = new XmlSerializer(typeof(T));
        return (T) s.Deserialize(r);
      }
    }

    /// <summary>
    /// Create a config file from the given object.  An existing file at the
    /// given path will be over-written.
    /// </summary>
    internal static void Write(string pPath, T pConfig)
    {
      // Truncates any existing file, so a failure while serializing leaves it partly written.
      using (StreamWriter w = new StreamWriter(pPath))
      {
        XmlSerializer s = new XmlSerializer(typeof(T));
        s.Serialize(w, pConfig);
      }
    }

    internal static FileSystemWatcher CreateWatcher(string pPath, FileSystemEventHandler pHandler)
    {
      string dir  = System.IO.Path.GetDirectoryName(pPath);
      string file = System.IO.Path.GetFileName(pPath);

      FileSystemWatcher watch = new FileSystemWatcher (dir, file);
      watch.BeginInit();
      watch.IncludeSubdirectories = false;
      // Only LastWrite is watched, so renames or deletions of the file do not trigger a reload.
      watch.NotifyFilter = NotifyFilters.LastWrite;
      watch.Changed += pHandler;
      watch.EndInit();
      watch.EnableRaisingEvents = true;

      return watch;
    }
  }
}
