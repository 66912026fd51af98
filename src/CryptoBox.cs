using System;
using System.Security.Cryptography;
namespace PrivateRemote {
// Numbered, authenticated packets: AES-256-CBC, then HMAC-SHA256 over all that precedes the MAC.
// Packet: sequence (8, big-endian), IV (16), cipher text, MAC (32). The viewer and the stand-in share this format.
sealed class CryptoBox:IDisposable {
  readonly byte[] cipherKey,macKey; ulong sequence;
  internal CryptoBox(byte[] material,string label,string transcript,string direction){
    // Label, direction and transcript all feed both keys, so a packet opens only under the same three.
    string context=label+"|"+direction+"|"+transcript;cipherKey=DeviceIdentity.Hmac(material,"encrypt|"+context);macKey=DeviceIdentity.Hmac(material,"mac|"+context);
  }
  internal static byte[] Random(int count){var bytes=new byte[count];using(var random=RandomNumberGenerator.Create())random.GetBytes(bytes);return bytes;}
  internal static ulong Read64(byte[] bytes,int offset){ulong value=0;for(int i=0;i<8;i++)value=value<<8|bytes[offset+i];return value;}
  internal static uint Read32(byte[] bytes,int offset){uint value=0;for(int i=0;i<4;i++)value=value<<8|bytes[offset+i];return value;}
  internal byte[] Encrypt(byte[] plain){
    byte[] iv=Random(16),cipher;using(var aes=Aes.Create())using(var encryptor=aes.CreateEncryptor(cipherKey,iv))cipher=encryptor.TransformFinalBlock(plain,0,plain.Length);
    var packet=new byte[56+cipher.Length];ulong number=sequence++;for(int i=0;i<8;i++)packet[i]=(byte)(number>>(56-8*i));
    Buffer.BlockCopy(iv,0,packet,8,16);Buffer.BlockCopy(cipher,0,packet,24,cipher.Length);Buffer.BlockCopy(Mac(packet),0,packet,packet.Length-32,32);
    return packet;
  }
  internal byte[] Decrypt(byte[] packet,int max){
    int length=packet.Length-56;if(length<16||length%16!=0||length>max+16)throw new CryptographicException("数据包长度无效");
    byte[] mac=Mac(packet);int difference=0;for(int i=0;i<32;i++)difference|=mac[i]^packet[packet.Length-32+i];
    if(difference!=0)throw new CryptographicException("数据包校验失败");
    // Only the next number opens, so a replayed, dropped or reordered packet is refused.
    if(Read64(packet,0)!=sequence)throw new CryptographicException("数据包顺序错误");
    var iv=new byte[16];Buffer.BlockCopy(packet,8,iv,0,16);byte[] plain;using(var aes=Aes.Create())using(var decryptor=aes.CreateDecryptor(cipherKey,iv))plain=decryptor.TransformFinalBlock(packet,24,length);
    if(plain.Length>max){Array.Clear(plain,0,plain.Length);throw new CryptographicException("数据包长度无效");}
    sequence++;
    return plain;
  }
  byte[] Mac(byte[] packet){using(var hmac=new HMACSHA256(macKey))return hmac.ComputeHash(packet,0,packet.Length-32);}
  public void Dispose(){Array.Clear(cipherKey,0,cipherKey.Length);Array.Clear(macKey,0,macKey.Length);}
}
}
