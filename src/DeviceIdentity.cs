/*
 * Unpadded Base64 encoding and decoding, plus HMAC-SHA256 of a UTF-8 string under a key.
 */
using System;
using System.Security.Cryptography;
using System.Text;
namespace PrivateRemote {
static class DeviceIdentity {
  internal static string Base64(byte[] bytes){return Convert.ToBase64String(bytes).TrimEnd('=');}
  /// <summary>
  /// Adds back the padding that Base64 stripped: 43 characters get (4-3)%4 = 1 '=', while 44 get
  /// none.
  /// </summary>
  internal static byte[] From64(string text){return Convert.FromBase64String(text+new string('=',(4-text.Length%4)%4));}
  internal static byte[] Hmac(byte[] key,string text){using(var hmac=new HMACSHA256(key))return hmac.ComputeHash(Encoding.UTF8.GetBytes(text));}
}
}
