// Stand-in for the relay server and the remote device behind it, which can't be had here: not the
// real service, just enough of both for the viewer's session to run against this machine. It
// listens on 127.0.0.1, proves the device password, sends a drawn picture as encrypted JPEG frames
// every 200 ms and prints each input that the viewer sends.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
namespace PrivateRemote.Stubs {
sealed class RelayStandIn {
  readonly string device,name,notice; readonly bool android,viewOnly; readonly Action<string> print;
  readonly byte[] salt=CryptoBox.Random(16),key; readonly List<TcpClient> clients=new List<TcpClient>(); TcpListener listener;
  internal RelayStandIn(string id,string password,string displayName,bool isAndroid,bool isViewOnly,string noticeText,Action<string> output){
    device=id;name=displayName;android=isAndroid;viewOnly=isViewOnly;notice=noticeText;print=output;
    // Like a device, it keeps only the salted key, derived once as ViewerSession derives it.
    using(var derive=new Rfc2898DeriveBytes(password,salt,200000,HashAlgorithmName.SHA256))key=derive.GetBytes(32);
  }
  static int Main(string[] args){
    var plain=new List<string>();bool isAndroid=false,isViewOnly=false;string text=null;int port;
    for(int i=0;i<args.Length;i++){if(args[i]=="--android")isAndroid=true;else if(args[i]=="--view-only")isViewOnly=true;else if(args[i]=="--notice"&&i+1<args.Length)text=args[++i];else plain.Add(args[i]);}
    if(plain.Count!=4||!int.TryParse(plain[2],out port)){Console.Error.WriteLine("用法：RelayStandIn.exe <设备号> <密码> <端口> <名称> [--android] [--view-only] [--notice 文字]");return 2;}
    port=new RelayStandIn(plain[0],plain[1],plain[3],isAndroid,isViewOnly,text,Console.WriteLine).Start(port);
    Console.WriteLine("正在监听 ws://127.0.0.1:"+port);Thread.Sleep(Timeout.Infinite);return 0;
  }
  internal int Start(int port){listener=new TcpListener(IPAddress.Loopback,port);listener.Start();_=Accept();return ((IPEndPoint)listener.LocalEndpoint).Port;}
  internal void Stop(){listener.Stop();Drop();}
  // Cuts every open connection, as a relay that goes away would.
  internal void Drop(){lock(clients)foreach(var client in clients)client.Close();}
  async Task Accept(){
    while(true){TcpClient client;try{client=await listener.AcceptTcpClientAsync().ConfigureAwait(false);}catch(Exception){return;}_=Serve(client);}
  }
  async Task Serve(TcpClient client){
    lock(clients)clients.Add(client);
    try{
      var stream=client.GetStream();var head=new StringBuilder();var one=new byte[1];
      while(!head.ToString().EndsWith("\r\n\r\n")&&head.Length<8192){if(await stream.ReadAsync(one,0,1).ConfigureAwait(false)==0)return;head.Append((char)one[0]);}
      string request=head.ToString(),accept=null;
      foreach(string line in request.Split(new[]{"\r\n"},StringSplitOptions.RemoveEmptyEntries))if(line.StartsWith("Sec-WebSocket-Key:",StringComparison.OrdinalIgnoreCase))using(var sha=SHA1.Create())accept=Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(line.Substring(18).Trim()+"258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
      bool upgrade=request.StartsWith("GET /socket ")&&accept!=null;
      byte[] answer=Encoding.ASCII.GetBytes(upgrade?"HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: "+accept+"\r\n\r\n":"HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
      await stream.WriteAsync(answer,0,answer.Length).ConfigureAwait(false);if(!upgrade)return;
      using(var socket=WebSocketProtocol.CreateFromStream(stream,true,null,TimeSpan.FromSeconds(30)))await Session(socket).ConfigureAwait(false);
    }catch(Exception error){if(error is CryptographicException||error is ArgumentException||error is InvalidDataException)print("连接出错："+error.Message);}
    finally{lock(clients)clients.Remove(client);client.Close();}
  }
  async Task Session(WebSocket socket){
    var hello=Json.Read(Encoding.UTF8.GetString(await Receive(socket)));
    if(Json.String(hello,"type")!="viewer"||Json.String(hello,"device")!=device){await socket.CloseAsync(WebSocketCloseStatus.NormalClosure,"offline",CancellationToken.None).ConfigureAwait(false);return;}
    string peer=DeviceIdentity.Base64(CryptoBox.Random(24)),nonce=DeviceIdentity.Base64(CryptoBox.Random(32));
    await SendText(socket,new{type="ready",peer=peer,name=name}).ConfigureAwait(false);
    var challenge=new Dictionary<string,object>{{"type","challenge"},{"peer",peer},{"device",device},{"nonce",nonce},{"salt",DeviceIdentity.Base64(salt)},{"iterations",200000}};
    if(android){challenge["platform"]="android";challenge["inputProtocol"]="android-touch-v1";challenge["frameProtocol"]=2;}else challenge["desktopInput"]=2;
    await SendText(socket,challenge).ConfigureAwait(false);
    var proof=Json.Read(Encoding.UTF8.GetString(await Receive(socket)));string transcript=device+":"+nonce+":"+Json.String(proof,"resume");
    if(Json.String(proof,"type")!="proof"||Json.String(proof,"peer")!=peer||Json.String(proof,"proof")!=DeviceIdentity.Base64(DeviceIdentity.Hmac(key,"auth-v2:"+transcript))){
      print("密码不正确，已拒绝");await SendText(socket,new{type="rejected",peer=peer,reason="password"}).ConfigureAwait(false);
      await socket.CloseAsync(WebSocketCloseStatus.NormalClosure,"rejected",CancellationToken.None).ConfigureAwait(false);return;
    }
    byte[] material=DeviceIdentity.Hmac(key,"session-v2:"+transcript);
    using(var incoming=new CryptoBox(material,"phone-to-host",transcript,"c2h"))using(var outgoing=new CryptoBox(material,"host-to-phone",transcript,"h2c")){
      await SendText(socket,new{type="authorized",peer=peer}).ConfigureAwait(false);print("已授权");
      if(notice!=null)await Send(socket,outgoing.Encrypt(Packet(new byte[]{3},Encoding.UTF8.GetBytes(Json.Write(new{message=notice}))))).ConfigureAwait(false);
      Task listen=Listen(socket,incoming),frames=Frames(socket,outgoing);
      // Whichever ends first aborts the socket, which ends the other.
      await Task.WhenAny(listen,frames).ConfigureAwait(false);socket.Abort();
      try{await listen.ConfigureAwait(false);}finally{try{await frames.ConfigureAwait(false);}catch(Exception){}}
    }
  }
  async Task Listen(WebSocket socket,CryptoBox incoming){
    while(true){
      byte[] packet=await Receive(socket);if(packet==null)return;
      string text=Encoding.UTF8.GetString(incoming.Decrypt(packet,4096));
      if(Json.String(Json.Read(text),"type")!="ack")print(text);
    }
  }
  async Task Frames(WebSocket socket,CryptoBox outgoing){
    int width=android?360:800,height=android?640:500;
    for(long frame=1;socket.State==WebSocketState.Open;frame++){
      byte[] jpeg;
      using(var bitmap=new Bitmap(width,height))using(var graphics=Graphics.FromImage(bitmap))using(var font=new Font(FontFamily.GenericSansSerif,20f))using(var stream=new MemoryStream()){
        graphics.Clear(Color.FromArgb(40,90,160));graphics.FillRectangle(Brushes.White,(int)(frame*8%width),height-40,40,40);
        graphics.DrawString(name+"\n#"+frame,font,Brushes.White,24,24);bitmap.Save(stream,ImageFormat.Jpeg);jpeg=stream.ToArray();
      }
      // Desktop: type 1, frame, width, height. Android: type 2, the same, then epoch and flags (bit 0 grants control).
      byte[] header=android?Packet(new byte[]{2},Big(frame,8),Big(width,4),Big(height,4),Big(1,8),new[]{(byte)(viewOnly?0:1)}):Packet(new byte[]{1},Big(frame,8),Big(width,4),Big(height,4));
      await Send(socket,outgoing.Encrypt(Packet(header,jpeg))).ConfigureAwait(false);
      await Task.Delay(200).ConfigureAwait(false);
    }
  }
  static byte[] Big(long value,int count){var bytes=new byte[count];for(int i=0;i<count;i++)bytes[i]=(byte)(value>>(8*(count-1-i)));return bytes;}
  static byte[] Packet(params byte[][] parts){var stream=new MemoryStream();foreach(var part in parts)stream.Write(part,0,part.Length);return stream.ToArray();}
  static Task SendText(WebSocket socket,object data){return socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(Json.Write(data))),WebSocketMessageType.Text,true,CancellationToken.None);}
  static Task Send(WebSocket socket,byte[] packet){return socket.SendAsync(new ArraySegment<byte>(packet),WebSocketMessageType.Binary,true,CancellationToken.None);}
  // One whole message, or null once the viewer closes.
  static async Task<byte[]> Receive(WebSocket socket){
    var buffer=new byte[8192];var message=new MemoryStream();WebSocketReceiveResult result;
    do{result=await socket.ReceiveAsync(new ArraySegment<byte>(buffer),CancellationToken.None).ConfigureAwait(false);if(result.MessageType==WebSocketMessageType.Close)return null;message.Write(buffer,0,result.Count);}while(!result.EndOfMessage);
    return message.ToArray();
  }
}
}
