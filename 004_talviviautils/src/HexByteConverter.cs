/*
 * Converts between byte arrays and uppercase hex text, using the map string as the digit lookup.
 * Each byte becomes two characters, high nibble first. HexToByteArray reads the text two
 * characters at a time through HexToByte. The Broken variants build the high character from the
 * byte plus 128, so their output differs from the normal form.
 */
using System.Text;
using System.Collections.Generic;
using System;

namespace talvivia.utils
{
	public class HexByteConverter
	{		
    #region Static members

    const string map = "0123456789ABCDEF";

    //
    // Byte To Hex Conversions
    //
    static public string ByteArrayToUndelimitedHex(byte[] pBytes)
    {
      StringBuilder sb = new StringBuilder();
      foreach (byte b in pBytes)
      {
        sb.Append(ByteToHex(b));
      }

      return sb.ToString();
    }

    static public string ByteArrayToHex(byte[] pBytes)
    {
      return ByteArrayToHex(pBytes, ' ');
    }

    static public string ByteArrayToHex(byte[] pBytes, char pDelimiter)
    {
      StringBuilder sb = new StringBuilder();
      foreach (byte b in pBytes)
      {
        // The delimiter follows every byte, so the result ends with one: {0x0A, 0xFF} gives "0A FF
        // ".
        sb.Append(ByteToHex(b) + pDelimiter);
      }

      return sb.ToString();
    }

    //
    //Hex Strings to Byte Array conversions
    //
    static public byte[] HexToByteArray(string hexString)
    {
      List<byte> byteStrings = new List<byte>();
      // The loop steps two characters at a time; an odd-length string makes hexString[i + 1] throw
      // IndexOutOfRangeException on the last pair.
      for (int i = 0; i < hexString.Length; i += 2)
      {
        char[] hexCharArray = { hexString[i], hexString[i + 1] };
        string hexStr = new string(hexCharArray);
        byteStrings.Add(HexToByte(hexStr));
      }

      return byteStrings.ToArray();
    }

    //
    // HelpStuff
    //
    static public string ByteToHex(byte b)
    {
      // The low nibble picks the second character and the high nibble the first: 0x3C gives "3C".
      char nib1 = map[b & 0x0F];
      char nib2 = map[(b >> 4) & 0x0F];


      char[] hexCharArray = { nib2, nib1 };
      return new string(hexCharArray);
    }

    static public byte HexToByte(string hex)
    {
      char firstChar = Char.ToUpper(hex[0]);
      char secondChar = Char.ToUpper(hex[1]);

      // Example: "1f" is upper-cased to "1F", giving (1 << 4) + 15 = 31. A character outside map
      // gives IndexOf -1; a negative sum then makes byte.Parse throw OverflowException.
      int firstNibble = map.IndexOf(firstChar);
      firstNibble <<= 4;
      int secondNibble = map.IndexOf(secondChar);
      int intVal = firstNibble + secondNibble;
      byte original = byte.Parse(intVal.ToString());

      return original;
    }

    static public string ByteArrayToUndelimitedHexBroken(byte[] pBytes)
    {
      StringBuilder sb = new StringBuilder();
      foreach (byte b in pBytes)
      {
        sb.Append(ByteToHexBroken(b));
      }

      return sb.ToString();
    }

    static public string ByteToHexBroken(byte b)
    {
      // Adding 128 shifts the high nibble by 8 modulo 16. 0x12 becomes 0x92, so the pair is "92".
      // 0xA5 becomes 0x125, and (0x125 >> 4) & 0x0F is 2, so the pair is "25".
      int ibNib2 = b + 128;
      char nib1 = map[b & 0x0F];
      char nib2 = map[(ibNib2 >> 4) & 0x0F];

      char[] hexCharArray = { nib2, nib1 };
      return new string(hexCharArray);
    }

    #endregion
  }
}
