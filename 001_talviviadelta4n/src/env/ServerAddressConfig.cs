/*
 * Wraps one XML file, server-conf.xml in the given directory, whose Server value is read and
 * written through ServerAddress. Refresh reloads the file, SaveAll writes it back, and Dispose
 * releases it and leaves the instance unusable. ConfigQuery asks the user for an address through a
 * ConfigUI dialog and keeps the answer.
 */
using System;

using System.IO;

using talvivia.schema.delta;
using talvivia.delta4n.gui;
using talvivia.delta4n.env.conf;

namespace talvivia.delta4n.env {
    public class ServerAddressConfig: IConfig {

        internal ConfigFile<ServerConfig> mServerConf;

        protected IConfigUI mConfigUI;

        public ServerAddressConfig(String pConfDirPath) {
            mServerConf = new ConfigFile<ServerConfig>(Path.Combine(pConfDirPath, "server-conf.xml"));
        }

        public ConfigFile<ServerConfig> Server { get { return mServerConf; } }

        public void Refresh() {
            mServerConf.Init();
        }

        public void SaveAll() {
            mServerConf.Write();
        }

        public void Dispose() {
            if (mServerConf != null) {
                mServerConf.Dispose();
                mServerConf = null;
            }
        }

        public IConfigUI ConfigUI { get { return mConfigUI; } set { mConfigUI = value; } }

        public String ServerAddress { get { return mServerConf.Config.Server; }
                                      set { mServerConf.Config.Server = value; } }
    }

    public class ConfigQuery: IConfigUI {

        protected String mAddress;
        protected String mConfigDir;
        protected int mCounter;

        public ConfigQuery(String pConfigDir) {
            this.mConfigDir = pConfigDir;
        }

        public bool Query() {
            // The count is tested before it grows, so the first two calls show the dialog and the
            // third throws; a cancelled dialog returns false and leaves ServerAddress as it was.
            if (mCounter++ > 1) throw new Exception("Queried user twice already: choosing to remain silent");

            ConfigUI lUI = new ConfigUI(mConfigDir);
            if (lUI.ShowDialog() == System.Windows.Forms.DialogResult.OK) {
                mAddress = lUI.ServerAddress;
                return true;
            }
            return false;
        }

        public String ServerAddress { get { return mAddress; } }
    }

}
