/*
 * Network-free checks of the packet box, the JSON reader and the Base64 helpers. Every box shares
 * one random 32-byte key material, so boxes differ only in direction and transcript.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Xunit;
namespace PrivateRemote.Tests {
public class WireTests {
  static readonly byte[] Material=CryptoBox.Random(32);
  static CryptoBox Box(string direction="c2h",string transcript="dev-1:nonce:resume"){return new CryptoBox(Material,"phone-to-host",transcript,direction);}
  [Fact] public void CryptoBoxOpensOnlyTheNextUnalteredPacketSealedForItsOwnDirectionAndSize(){
    byte[] first=Encoding.UTF8.GetBytes("{\"type\":\"ack\",\"frame\":1}"),second=new byte[40];
    using(var sender=Box())using(var receiver=Box()){
      // sender numbers one 0 and two 1, and receiver expects 0 first, so two is refused until one
      // opens, and one is refused a second time.
      byte[] one=sender.Encrypt(first),two=sender.Encrypt(second);
      // A box with another direction or transcript derives different keys, so its MAC check fails.
      Assert.Throws<CryptographicException>(()=>Box("h2c").Decrypt(one,4096));
      Assert.Throws<CryptographicException>(()=>Box("c2h","dev-1:nonce:other").Decrypt(one,4096));
      // Byte 30 lies in the cipher text, after the 8-byte number and 16-byte IV, so the MAC fails;
      // a failed packet leaves the receiver's count unchanged.
      var altered=(byte[])one.Clone();altered[30]^=1;Assert.Throws<CryptographicException>(()=>receiver.Decrypt(altered,4096));
      Assert.Throws<CryptographicException>(()=>receiver.Decrypt(two,4096));
      Assert.Equal(first,receiver.Decrypt(one,4096));
      Assert.Throws<CryptographicException>(()=>receiver.Decrypt(one,4096));
      // two's 40 plain bytes pad to 48 cipher bytes, so the length check passes (48 ≤ 39+16) but
      // the decrypted 40 exceed 39; the count stays, so two still opens with 40.
      Assert.Throws<CryptographicException>(()=>receiver.Decrypt(two,39));
      Assert.Equal(second,receiver.Decrypt(two,40));
    }
  }
  // ViewerSession maps both exceptions to 对方数据无法识别 and tests NaN for a missing number.
  [Fact] public void JsonRefusesAnythingButAnObjectAndReadsMissingValuesAsEmpty(){
    Assert.Throws<InvalidDataException>(()=>Json.Read("[1]"));
    Assert.Throws<InvalidDataException>(()=>Json.Read(""));
    // Malformed text surfaces as ArgumentException, either from the serializer or rewrapped by
    // Json.Read.
    Assert.ThrowsAny<ArgumentException>(()=>Json.Read("{bad"));
    var values=Json.Read(Json.Write(new{type="challenge",iterations=200000,nonce=5}));
    // nonce=5 is a number, so reading it as a string gives empty text, just as reading the string
    // type as a number gives NaN.
    Assert.Equal(200000,Json.Number(values,"iterations"));Assert.True(double.IsNaN(Json.Number(values,"type")));Assert.True(double.IsNaN(Json.Number(values,"none")));
    Assert.Equal("challenge",Json.String(values,"type"));Assert.Equal("",Json.String(values,"nonce"));
  }
  [Fact] public void DeviceIdentityWritesUnpaddedBase64AndRefusesBadText(){
    byte[] nonce=CryptoBox.Random(32);string text=DeviceIdentity.Base64(nonce);
    // 32 bytes encode to 44 characters ending in one '=', which Base64 trims to 43.
    Assert.Equal(43,text.Length);Assert.Equal(nonce,DeviceIdentity.From64(text));
    // Dropping two characters leaves 41, which re-pads with three '=' and cannot decode; '*' is
    // outside the alphabet.
    Assert.Throws<FormatException>(()=>DeviceIdentity.From64(text.Substring(2)));Assert.Throws<FormatException>(()=>DeviceIdentity.From64("a*b="));
  }
}
}
