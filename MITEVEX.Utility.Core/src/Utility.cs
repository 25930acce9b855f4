using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Bson;

namespace MITEVEX.Utility.Core
{
  public static class Utility
  {
    private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Bytes as lower-case hex, e.g. a MAC "aabbccddeeff"; cut keeps the first bytes only,
    /// compact=false puts a '-' between bytes.
    /// </summary>
    public static string Stringify(this byte[] data, int? cut = null, bool compact = true)
    {
      if (data == null)
        return string.Empty;
      var bytes = cut.HasValue && data.Length > cut.Value ? data.Take(cut.Value) : data;
      return string.Join(compact ? "" : "-", bytes.Select(b => b.ToString("x2"))) + (bytes == data ? "" : "...");
    }

    /// <summary>
    /// Bytes as characters; the non-printable ones show as '.'.
    /// </summary>
    public static string Charify(this byte[] data)
    {
      return data == null ? string.Empty : new string(data.Select(b => b >= 32 && b < 127 ? (char)b : '.').ToArray());
    }

    /// <summary>
    /// Seconds since 1970-01-01 UTC (local times are converted to UTC first).
    /// </summary>
    public static uint DateTimeToSNTP(DateTime dateTime)
    {
      if (dateTime.Kind == DateTimeKind.Local)
        dateTime = dateTime.ToUniversalTime();
      return (uint)(dateTime - UnixEpoch).TotalSeconds;
    }

    public static uint DateTimeToSNTP()
    {
      return DateTimeToSNTP(DateTime.UtcNow);
    }

    /// <summary>
    /// The device's wall-clock time of a timestamp: seconds since 1970 UTC plus the device's
    /// timezone offset in seconds.
    /// </summary>
    public static DateTime DateTimeFromSNTP(uint seconds, int timezoneOffset)
    {
      return DateTime.SpecifyKind(UnixEpoch.AddSeconds((double)seconds + timezoneOffset), DateTimeKind.Unspecified);
    }

    /// <summary>
    /// Reads a sequential struct from its raw bytes; missing trailing bytes read as zero.
    /// </summary>
    public static T FromRawByte<T>(byte[] data)
    {
      byte[] buffer = new byte[Math.Max(Marshal.SizeOf<T>(), data.Length)];
      Array.Copy(data, buffer, data.Length);
      GCHandle handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
      try
      {
        return Marshal.PtrToStructure<T>(handle.AddrOfPinnedObject());
      }
      finally
      {
        handle.Free();
      }
    }

    /// <summary>
    /// A value in tenths from the cloud's text, e.g. "215"; text that is no number gives 0.
    /// </summary>
    public static short ValueToShort(string value)
    {
      return short.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out short s) ? s : (short)0;
    }

    /// <summary>
    /// Integer part of a value held in 1/divisor units, e.g. (215, 10) gives "21".
    /// </summary>
    public static string ValueIntegerify(short value, int divisor)
    {
      return (value < 0 ? "-" : "") + (Math.Abs(value) / divisor).ToString();
    }

    /// <summary>
    /// Decimal part, separator first, of a value held in 1/divisor units, e.g. (215, ",", 10) gives ",5".
    /// </summary>
    public static string ValueDecimalfy(short value, string decimalSeparator, int divisor)
    {
      return decimalSeparator + (Math.Abs(value) % divisor).ToString().PadLeft(divisor.ToString().Length - 1, '0');
    }

    public static string SerializeObject(object value)
    {
      return JsonConvert.SerializeObject(value);
    }

    public static T DeserializeObject<T>(string json)
    {
      return JsonConvert.DeserializeObject<T>(json);
    }

    public static T BsonDeserialize<T>(byte[] data)
    {
      using (var reader = new BsonDataReader(new MemoryStream(data)))
        return JsonSerializer.CreateDefault().Deserialize<T>(reader);
    }

    /// <summary>
    /// A text with a link is written "before|link|url|after"; each flag picks its piece and the
    /// picked pieces are joined. A text without '|' is all "before".
    /// </summary>
    public static string Delinker(this string text, bool before, bool link, bool url = false, bool after = false)
    {
      string[] parts = (text ?? string.Empty).Split('|');
      bool[] pick = { before, link, url, after };
      return string.Concat(parts.Take(4).Where((p, i) => pick[i]));
    }

    /// <summary>
    /// Runs action under lockObject when the lock is had within timeoutMs; false when it is not.
    /// </summary>
    public static bool SafeLocker(object lockObject, int timeoutMs, Action action)
    {
      if (!Monitor.TryEnter(lockObject, timeoutMs))
        return false;
      try
      {
        action();
        return true;
      }
      finally
      {
        Monitor.Exit(lockObject);
      }
    }
  }
}
