using System;
using System.Text;
using System.Security.Cryptography;

namespace talvivia.utils
{
	public class MD5StringHash
	{
		/// <summary>
		/// ComputeHash
		/// </summary>
		/// <param name="pID"></param>
		/// <param name="pSecret"></param>
		/// <param name="pNonce"></param>
		/// <param name="pURI"></param>
		/// <returns></returns>
		public static string ComputeHash(string pID, string pSecret, string pNonce, string pURI)
		{
			// The parts are joined with no separator, so ("ab","c") and ("a","bc") give the same
			// hash. Both sides must concatenate in this order.
			return ComputeHash(pID + pSecret + pNonce + pURI);
		}
        
		public static string ComputeHash(string pStringData)
		{
			// check
			if (pStringData == null)
			{
				// Null input gives an empty string rather than a hash.
				return "";
			}
			// Calculate the MD5 hash
			MD5 hash = MD5.Create();

			// Get the bytes used to generate hash
			Encoding encoding = Encoding.GetEncoding("iso-8859-1");
			// iso-8859-1 maps characters above 255 to '?', so different strings can hash the same.
			// The peer must use the same encoding.
			byte[] inputBytes = encoding.GetBytes(pStringData);
			// Compute the hash
			byte[] hash_result = hash.ComputeHash(inputBytes);
			hash.Dispose();
			// Convert to string
			string hash_data = HexByteConverter.ByteArrayToUndelimitedHex(hash_result);
			// Return
			return(hash_data);
		}
	}
}
