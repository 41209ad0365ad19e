namespace talvivia.schema.delta
{
    /// <summary>
    /// One application as the RMS server lists it. Version is the archive's time in Java
    /// milliseconds.
    /// </summary>
    public class TSSDeltaApp
    {
        public string Name;
        public string ID;
        public string Path;
        public string Version;
    }

    /// <summary>
    /// The application list of the server and of the manifests.
    /// </summary>
    public class TSSDeltaAppList
    {
        [System.Xml.Serialization.XmlElement("TSSDeltaApp")]
        public TSSDeltaApp[] TSSDeltaApp;
    }

    /// <summary>
    /// server-conf.xml: the RMS server address.
    /// </summary>
    public class ServerConfig
    {
        public string Server;
    }

    /// <summary>
    /// login-conf.xml: encrypted is set when password holds the encrypted form.
    /// </summary>
    public class LoginConfig
    {
        public string username;
        public string password;
        public string encrypted;
    }

    /// <summary>
    /// remoting-conf.xml: the remoting port.
    /// </summary>
    public class remotingconfig
    {
        public int port;
    }
}
