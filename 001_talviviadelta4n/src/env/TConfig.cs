/*
 * Holds login and remoting settings read from two XML files in one directory, and stores the login
 * password encrypted. Refresh reloads both files and SaveAll writes both; the properties only
 * change the loaded objects in memory, so changes reach disk only after SaveAll. Password reads go
 * through GetPassword and writes through SetPassword, which build the same TripleDES key and IV
 * from CRYPTO_KEY, so a value written by one can be read back by the other.
 */
using System;
using System.Text;

using System.IO;

using System.Security.Cryptography;

using talvivia.schema.delta;
using talvivia.delta4n.gui;
using talvivia.delta4n.env.conf;

namespace talvivia.delta4n.env {
    public class TConfig {

        // THIS IS BAD, IT IS HARD CODED NAIVE ENCRYPTION
        private static readonly String CRYPTO_KEY = "CRYPTO_KEY_PLACEHOLDER";
        
        internal ConfigFile<LoginConfig> mLoginConf;
        internal ConfigFile<remotingconfig> mRemotingConf;

        protected IConfigUI mConfigUI;

        public TConfig(String pConfDirPath) {
            mLoginConf = new ConfigFile<LoginConfig>(Path.Combine(pConfDirPath, "login-conf.xml"));
            mRemotingConf = new ConfigFile<remotingconfig>(Path.Combine(pConfDirPath, "remoting-conf.xml"));
        }

        public ConfigFile<LoginConfig> Login { get { return mLoginConf; } }
        public ConfigFile<remotingconfig> Remoting { get { return mRemotingConf; } }

        public void Refresh() {
            mLoginConf.Init();
            mRemotingConf.Init();
        }

        public void SaveAll() {
            mLoginConf.Write();
            mRemotingConf.Write();
        }

        public void Dispose() {
            if (mLoginConf != null) {
                mLoginConf.Dispose();
                mLoginConf = null;
            }
            if (mRemotingConf != null) {
                mRemotingConf.Dispose();
                mRemotingConf = null;
            }
        }

        public IConfigUI ConfigUI { get { return mConfigUI; } set { mConfigUI = value; } }

        public String UserName {
            get { return mLoginConf.Config.username; }
            set { mLoginConf.Config.username = value; }
        }

        public String Password {
            get { return GetPassword(mLoginConf.Config); }
            set { SetPassword(mLoginConf.Config, value); }
        }

        public int RemotingPort {
            get { return mRemotingConf.Config.port; }
            set { mRemotingConf.Config.port = value; }
        }

        /// <summary>
        /// Any non-null encrypted value, not only "true", marks the stored password as Base64
        /// ciphertext; an empty stored password then returns empty without decrypting, and a
        /// password with no marker is returned exactly as stored.
        /// </summary>
        internal static String GetPassword(LoginConfig pLoginConfig) {
            String lPassword = pLoginConfig.password;
            if (pLoginConfig.encrypted != null) {
                String result = String.Empty;
                if (lPassword.Length > 0) {
                    result = DecryptPassword(lPassword);
                }
                return result;
            }
            return lPassword;
        }

        /// <summary>
        /// Always encrypts and sets the marker, so later reads decrypt; with the default PKCS7
        /// padding even an empty password becomes one block of ciphertext.
        /// </summary>
        internal static void SetPassword(LoginConfig pLoginConfig, String pClearPassword) {
            String lEncryptedPwd = EncryptPassword(pClearPassword);
            pLoginConfig.password = lEncryptedPwd;
            pLoginConfig.encrypted = "true";
        }

        private static String EncryptPassword(String clearTextPW) {
            TripleDESCryptoServiceProvider lTPS = new TripleDESCryptoServiceProvider();

            lTPS.IV = new byte[8];

            // The IV and key set up here must match DecryptPassword argument for argument, or
            // passwords already stored can no longer be decrypted.
            PasswordDeriveBytes lPDB = new PasswordDeriveBytes(CRYPTO_KEY, new byte[0]);

            lTPS.Key = lPDB.CryptDeriveKey("RC2", "MD5", 128, new byte[8]);

            // The capacity is only a starting size; the stream grows as ciphertext is written.
            MemoryStream lOut = new MemoryStream(clearTextPW.Length * 2);
            using (CryptoStream lCOut = new CryptoStream(lOut, lTPS.CreateEncryptor(), CryptoStreamMode.Write)) {

                byte[] lInd = Encoding.UTF8.GetBytes(clearTextPW);
                lCOut.Write(lInd, 0, lInd.Length);
                // FlushFinalBlock writes the padded last block; the result is read back inside the
                // using block because disposing the CryptoStream also closes the MemoryStream.
                lCOut.FlushFinalBlock();

                byte[] lOutd = new Byte[lOut.Length];
                lOut.Position = 0;
                lOut.Read(lOutd, 0, (int)lOut.Length);

                return Convert.ToBase64String(lOutd);
            }
        }

        private static String DecryptPassword(String encryptedPW) {
            TripleDESCryptoServiceProvider TPS = new TripleDESCryptoServiceProvider();

            TPS.IV = new byte[8];

            PasswordDeriveBytes PDB = new PasswordDeriveBytes(CRYPTO_KEY, new byte[0]);

            TPS.Key = PDB.CryptDeriveKey("RC2", "MD5", 128, new byte[8]);

            // Input that is not valid Base64 throws a FormatException here; nothing in this method
            // catches it.
            Byte[] Ind = Convert.FromBase64String(encryptedPW);

            MemoryStream Out = new MemoryStream(encryptedPW.Length);
            using (CryptoStream COut = new CryptoStream(Out, TPS.CreateDecryptor(), CryptoStreamMode.Write)) {

                COut.Write(Ind, 0, Ind.Length);
                COut.FlushFinalBlock();

                byte[] Outd = new Byte[Out.Length];
                Out.Position = 0;
                Out.Read(Outd, 0, (int)Out.Length);

                return Encoding.UTF8.GetString(Outd);
            }
        }
    }
}
