using System;
using System.Text;

// spell: disable

namespace XUtils.BytesAndBits
  {
  //----------------------------------------------------------------------
  /// <summary>
  /// Converts between bytes[] values and string
  /// </summary>
  public static class BytesUtils01
    {
    //----------------------------------------------------------------------
    /// <summary>
    /// Returns string of hex codes of values bytes with separator afetr pointAfter bytes (for BLE MAC)
    /// </summary>
    /// <param name="values"></param>
    /// <param name="pointAfter"></param>
    /// <param name="separator"></param>
    /// <param name="from"></param>
    /// <param name="to"></param>
    /// <returns></returns>
    public static string BytesToStringSeparated(byte[] values, int pointAfter, char separator = '.', int from = 0, int to = 0)
      {
      // Builds two uppercase hex digits per byte, adding the separator after every pointAfter
      // bytes.
      StringBuilder vSB = new StringBuilder();
      // A to of 0 means "through the last byte", so a range ending at index 0 cannot be asked for
      // this way.
      if (to == 0)
        { to = values.Length - 1; }

      for (int i = from; i <= to; i++)
        {
        vSB.Append(values[i].ToString("X2"));
        // With pointAfter 2 and 6 bytes this gives "AABB.CCDD.EEFF"; the separator is left off
        // after the last byte of the from..to range.
        if ((((i + 1) % pointAfter) == 0) && (i < to))
          { vSB.Append(separator); }
        }
      return vSB.ToString();
      }

    //----------------------------------------------------------------------
    /// <summary>
    /// Converts bytes[] to string of hex codes of values bytes
    /// </summary>
    /// <param name="valBytes"></param>
    /// <returns></returns>
    public static string BytesToString(this byte[] valBytes)
      {
      if (valBytes == null)
        return String.Empty;

      StringBuilder vSB = new StringBuilder();
      foreach (byte b in valBytes)
        {
        vSB.Append(b.ToString("X2"));
        }
      return vSB.ToString();
      }

    //----------------------------------------------------------------------
    /// <summary>
    /// Converts string of hex codes of values to bytes[]
    /// </summary>
    /// <param name="valStr"></param>
    /// <param name="valBytes"></param>
    public static void StringToBytes(string valStr, ref byte[] valBytes)
      {
      // Null or blank input zeroes the caller's buffer instead of parsing.
      if (String.IsNullOrWhiteSpace(valStr))
        {
        if (valBytes != null)
          { Array.Clear(valBytes, 0, valBytes.Length); }
        return;
        }

      // The buffer length sets how many pairs are read; a pair that is not hex or lies past the
      // string end becomes 0.
      for (int i = 0; i < valBytes.Length; i++)
        {
        try
          {
          valBytes[i] = Byte.Parse(valStr.Substring(i * 2, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
          }
        catch
          {
          valBytes[i] = 0;
          }
        }
      }

    //----------------------------------------------------------------------
    /// <summary>
    /// Converts string of hex codes of values to bytes[]
    /// </summary>
    /// <param name="valStr"></param>
    /// <returns></returns>
    public static byte[] StringToBytes(this string valStr)
      {
      // One byte per two characters; an odd trailing character is dropped, e.g. "ABC" gives one
      // byte 0xAB.
      byte[] result = new byte[valStr.Length / 2];
      StringToBytes(valStr, ref result);
      return result;
      }

    //----------------------------------------------------------------------
    }
  }
