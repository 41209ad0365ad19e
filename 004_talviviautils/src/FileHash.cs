using System;
using System.Security.Cryptography;
using System.IO;

namespace talvivia.utils
{
  /// <summary>
  /// Provides static methods to get the md5 hash value of a file
  /// </summary>
  public class FileHash
  {
    private FileHash() { }

    /// <summary>The method takes a file and then returns its MD5 hex hash value</summary>
    /// <param name="pFile">The file to hash.</param>
    /// <returns>A string</returns>
    static public string HashFile( FileInfo pFile )
    {
      // FileShare.ReadWrite lets the file be hashed while other processes still have it open for
      // writing.
      using (FileStream fs = new FileStream(pFile.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
      {
        return HashFile(fs);
      }
    }

		/// <summary>The method takes a stream and then returns its MD5 hex hash value</summary>
		/// <param name="s">Takes a stream of an object represeting an array of bytes</param>
		/// <returns>A string</returns>
		public static string HashFile(Stream s)
		{
			using (MD5 md5 = MD5.Create())
			{
				// Reads the stream from its current position to the end; the caller positions it
				// beforehand.
				md5.ComputeHash(s);
        // Hex is uppercase, because the map holds uppercase digits.
        return HexByteConverter.ByteArrayToUndelimitedHex(md5.Hash);
			}
		}

    /// <summary>Wraps the HashFile method that takes a FileInfo as an argument</summary>
    /// <param name="pFilePath">The full file path in a string</param>
    /// <returns>A string</returns>
    static public string HashFile( string pFilePath )
    {
      return HashFile(new FileInfo(pFilePath));
    }
    
    /// <summary>Copies a file and returns the MD5 hex hash value of the copied data</summary>
    public static string CopyFile(string fromFilePath, string toFilePath)
    {
			// Hashes the bytes as they are written, so the source is read only once. An existing
			// target is overwritten.
			using (FileStream inStream = File.OpenRead(fromFilePath))
			using (FileStream outStream = File.Open(toFilePath, FileMode.Create, FileAccess.Write))
			using (MD5 md5 = MD5.Create())
			using (CryptoStream cs = new CryptoStream(outStream, md5, CryptoStreamMode.Write))
			{
				byte[] buffer = new byte[4096];
				while (true)
				{
					int count = inStream.Read(buffer, 0, buffer.Length);
					if (count == 0) break;
					cs.Write(buffer, 0, count);
				}
				// The CryptoStream has to be closed before md5.Hash is read, because closing it
				// finishes the hash.
				cs.Close();
				outStream.Close();
				byte[] hash = md5.Hash;
				return HexByteConverter.ByteArrayToUndelimitedHex(hash).ToUpper(); 
			}
		}
	}
}
