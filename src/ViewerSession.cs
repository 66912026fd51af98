/*
 * Runs the viewer side of a remote-viewing session over a WebSocket. Run connects, sends a viewer
 * hello, and runs Receive alongside Watch until one of them ends, then retries with backoff until
 * stopped, until a Terminal error, or until 45 s pass without a shown frame. Receive sends text
 * notices to Notice, which answers a password challenge and installs the CryptoBox pair; it then
 * decrypts binary frames, checks them as JPEG and hands them to the present callback. Input and
 * SendInput encrypt user input, while every socket write is serialized through the connection's
 * SendGate and per-connection fields are guarded by its Sync lock.
 */
using System;
using System.Text;
using System.Threading;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net.WebSockets;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Security.Authentication;
namespace PrivateRemote {
sealed class ViewerSession {
  readonly string device, password; readonly Action<string> state, authenticated, information; readonly Func<Bitmap,bool,Action,Task<bool>> present;
  Context current; long lastFrameAt;
  bool remembered=false;
  /// <summary>
  /// resume is generated once per session and sent in every viewer hello, so each reconnect carries
  /// the same value; clock is the monotonic base for every timestamp below.
  /// </summary>
  readonly string resume=DeviceIdentity.Base64(CryptoBox.Random(32)); readonly CancellationTokenSource stop=new CancellationTokenSource(); readonly Stopwatch clock=Stopwatch.StartNew();
  /// <summary>
  /// Its message is shown through state, and Run stops retrying when it is caught.
  /// </summary>
  sealed class Terminal:Exception{internal Terminal(string text):base(text){}}
  /// <summary>
  /// Holds one connection attempt. Life is linked to the session's stop token, so Stop cancels
  /// every attempt.
  /// </summary>
  sealed class Context:IDisposable{
    internal readonly ClientWebSocket Socket=new ClientWebSocket(); internal readonly CancellationTokenSource Life; internal readonly SemaphoreSlim SendGate=new SemaphoreSlim(1,1); internal readonly object Sync=new object(); internal CryptoBox Outgoing,Incoming;
    /// <summary>
    /// Frame 0 means nothing has been shown yet; ShownAt is set only when the present callback
    /// commits a frame, and WireAt stays 0 until a frame is received.
    /// </summary>
    internal bool Authorized,Closed,Android; internal long Epoch,Frame,ShownAt,WireAt,StartedAt; internal int PendingBytes; internal string Peer="",Name="电脑"; internal bool CanControl=true;
    internal Context(CancellationToken token){Life=CancellationTokenSource.CreateLinkedTokenSource(token); Socket.Options.KeepAliveInterval=TimeSpan.FromSeconds(15);}
    /// <summary>
    /// Closed and Authorized are cleared under Sync before cancelling, so senders that check them
    /// under the lock stop. ObjectDisposedException is swallowed so a late call after Dispose does
    /// not throw.
    /// </summary>
    internal void Abort(){lock(Sync){Closed=true;Authorized=false;}try{Life.Cancel();Socket.Abort();}catch(ObjectDisposedException){}}
    public void Dispose(){Abort();lock(Sync){if(Outgoing!=null)Outgoing.Dispose();if(Incoming!=null)Incoming.Dispose();}Socket.Dispose();Life.Dispose();}
  }
  internal ViewerSession(string id,string secret,Action<string> onState,Func<Bitmap,bool,Action,Task<bool>> show,Action<string> onAuthenticated,Action<string> onInfo){
    device=id;password=secret;state=onState;present=show;authenticated=onAuthenticated;information=onInfo;
  }
  internal bool IsAndroid{get{var x=Volatile.Read(ref current);return x!=null && x.Android;}}
  internal bool CanControl{get{var x=Volatile.Read(ref current);return x!=null && x.CanControl && Fresh;}}
  /// <summary>
  /// Checks that the last shown frame is at most 450 ms old: with ShownAt 1000 and now 1500, the
  /// gap is 500, so the result is false.
  /// </summary>
  internal bool Fresh{get{var x=Volatile.Read(ref current); if(x==null)return false; lock(x.Sync)return x.Authorized && !x.Closed && x.Frame>0 && clock.ElapsedMilliseconds-x.ShownAt<=450;}}
  internal void Stop(){stop.Cancel();var x=Volatile.Read(ref current);if(x!=null)x.Abort();}
  internal async Task Run(){
    // The 45 s budget is counted from the start of Run, even before any frame arrives.
    int attempt=0; lastFrameAt=clock.ElapsedMilliseconds;
    while(!stop.IsCancellationRequested){
      // wait is the remaining budget: with the last frame at 10 s and now at 50 s, wait is -35000
      // and the session ends.
      long wait=45000-(clock.ElapsedMilliseconds-Interlocked.Read(ref lastFrameAt)); if(wait<=0){state("连接已断开");return;}
      var context=new Context(stop.Token){StartedAt=clock.ElapsedMilliseconds}; Volatile.Write(ref current,context);
      try{
        state(attempt==0?"正在连接":"正在重连");
        // The connect and handshake deadline is the smaller of 12 s and the remaining budget.
        // Receive clears it once a frame is shown.
        context.Life.CancelAfter((int)Math.Min(12000,wait));
        await context.Socket.ConnectAsync(new Uri((Environment.GetEnvironmentVariable("PRIVATEREMOTE_SERVER")??"https://remote-test.example").Replace("https:","wss:")+"/socket"),context.Life.Token).ConfigureAwait(false);
        await SendText(context,new {type="viewer",device=device,resume=resume}).ConfigureAwait(false);
        var receive=Receive(context); var watch=Watch(context);
        // Whichever task ends first, aborting the context ends the other. Both are then awaited so
        // their exceptions surface, and a clean end still becomes an IOException that leads to a
        // retry.
        await Task.WhenAny(receive,watch).ConfigureAwait(false); context.Abort();
        try{await receive.ConfigureAwait(false);}finally{await watch.ConfigureAwait(false);}
        throw new IOException("连接已中断");
      }catch(Terminal error){state(error.Message);break;}
      catch(Exception error){
        if(stop.IsCancellationRequested) break;
        if(SecurityError(error)){state("安全连接校验失败");break;}
        if(error is ArgumentException || error is InvalidDataException){state("对方数据无法识别");break;}
        if(clock.ElapsedMilliseconds-Interlocked.Read(ref lastFrameAt)>45000){state("连接已断开");break;}
        state("正在重连");
      }finally{Interlocked.CompareExchange(ref current,null,context);context.Dispose();}
      // attempt goes back to 1 after a context that showed a frame; otherwise it grows and is
      // capped at 4.
      attempt=context.Frame>0?1:Math.Min(attempt+1,4);
      // Backoff is 1000 << (attempt-1), so 1 s, 2 s, 4 s, 8 s, clipped to the remaining budget
      // with a minimum of 1 ms; at attempt 4 with 3000 ms left, the delay is 3000.
      long delay=Math.Min(Math.Min(8000,1000<<Math.Max(0,attempt-1)),Math.Max(1,45000-(clock.ElapsedMilliseconds-Interlocked.Read(ref lastFrameAt))));
      try{await Task.Delay((int)delay,stop.Token).ConfigureAwait(false);}catch(OperationCanceledException){break;}
    }
  }
  /// <summary>
  /// Follows the whole InnerException chain, so a wrapped TLS or crypto failure still counts.
  /// </summary>
  static bool SecurityError(Exception error){for(Exception x=error;x!=null;x=x.InnerException)if(x is CryptographicException || x is AuthenticationException)return true;return false;}
  async Task Watch(Context context){
    try{while(!context.Life.IsCancellationRequested){
      await Task.Delay(250,context.Life.Token).ConfigureAwait(false);
      long now=clock.ElapsedMilliseconds,seen=Interlocked.Read(ref context.WireAt);
      // Checks every 250 ms. Before the first frame it aborts after 10 s from StartedAt; after
      // that it aborts when no frame has been received for 4.5 s.
      if((seen==0)?(now-context.StartedAt>10000):(now-seen>4500)){context.Abort();return;}
    }}catch(OperationCanceledException){}
  }
  async Task Send(Context context,byte[] bytes,WebSocketMessageType type){
    await context.SendGate.WaitAsync(context.Life.Token).ConfigureAwait(false);
    // Refuses to write on a context that is stale or closed; the cancellation reaches Run, which
    // retries.
    try{if(context!=Volatile.Read(ref current)||context.Closed)throw new OperationCanceledException();
      await context.Socket.SendAsync(new ArraySegment<byte>(bytes),type,true,context.Life.Token).ConfigureAwait(false);
    }finally{context.SendGate.Release();}
  }
  Task SendText(Context context,object data){return Send(context,Encoding.UTF8.GetBytes(Json.Write(data)),WebSocketMessageType.Text);}
  async Task Receive(Context context){
    var buffer=new byte[32768];
    while(!context.Life.IsCancellationRequested){
      using(var message=new MemoryStream()){
        WebSocketReceiveResult result;
        do{
          result=await context.Socket.ReceiveAsync(new ArraySegment<byte>(buffer),context.Life.Token).ConfigureAwait(false);
          // Known close codes become Terminal errors; any other close is an IOException, which
          // retries.
          if(result.MessageType==WebSocketMessageType.Close){
            int close=result.CloseStatus.HasValue?(int)result.CloseStatus.Value:0;
            if(close==4001)throw new Terminal("密码不正确或已更新");
            if(close==4002)throw new Terminal("对方正在使用远程连接");
            if(close==4004)throw new Terminal("连接受限，请稍后重试");
            throw new IOException("对方已离线");
          }
          // Checked before each chunk is appended: text messages are capped at 8 KiB and binary
          // ones at 2 MiB.
          if(message.Length+result.Count>(result.MessageType==WebSocketMessageType.Text?8*1024:2*1024*1024))throw new Terminal("对方数据无法识别");
          message.Write(buffer,0,result.Count);
        }while(!result.EndOfMessage);
        if(result.MessageType==WebSocketMessageType.Text){await Notice(context,Json.Read(Encoding.UTF8.GetString(message.ToArray()))).ConfigureAwait(false);continue;}
        // Binary data is accepted only after authorization and is decrypted under Sync with a 2
        // MiB limit.
        byte[] plain; lock(context.Sync){if(!context.Authorized||context.Incoming==null)throw new Terminal("连接未授权");plain=context.Incoming.Decrypt(message.ToArray(),2*1024*1024);}
        Bitmap bitmap=null;
        try{
        // Type 3 is an info message allowed only from Android and only up to 4096 bytes; texts
        // longer than 80 characters are dropped.
        if(plain.Length>0 && plain[0]==3){ if(!context.Android || plain.Length>4096) throw new Terminal("连接数据无效"); string text=Json.String(Json.Read(Encoding.UTF8.GetString(plain,1,plain.Length-1)),"message"); if(text.Length<=80) information(text); continue; }
        // Layout: byte 0 is the type (1 desktop, 2 Android), a 64-bit frame number sits at 1,
        // width at 9, height at 13; Android adds a 64-bit epoch at 17 and a flags byte at 25. The
        // JPEG starts at 17 or 26, and at least 4 bytes of it are required.
        int offset=context.Android?26:17;
        if(plain.Length<offset+4 || plain[0]!=(context.Android?2:1))throw new Terminal("画面无法识别");
        bool firstFrame=context.Frame==0;
        long frame=(long)CryptoBox.Read64(plain,1);uint width=CryptoBox.Read32(plain,9),height=CryptoBox.Read32(plain,13);
        long epoch=context.Android?(long)CryptoBox.Read64(plain,17):0; bool canControl=!context.Android || (plain[25]&1)!=0;
        // reset tells present that the epoch or control mode changed since the last shown frame.
        bool reset=epoch!=context.Epoch || canControl!=context.CanControl;
        // Frame numbers must rise above the last shown one. Each side must be 1 to 4096 and the
        // area at most 10,000,000, so 4096×4096 (16,777,216) is rejected.
        if((context.Android&&epoch<1)||frame<=context.Frame||width<1||height<1||width>4096||height>4096||(long)width*height>10000000||!JpegSize(plain,offset,(int)width,(int)height))throw new Terminal("画面尺寸无效");
        using(var stream=new MemoryStream(plain,offset,plain.Length-offset,false)) using(var image=Image.FromStream(stream,false,true)) {
          // The decoded image must match the declared size and be JPEG; it is copied into a Bitmap
          // so the stream can be released.
          if(image.Width!=width||image.Height!=height||image.RawFormat.Guid!=ImageFormat.Jpeg.Guid)throw new Terminal("画面尺寸无效");
          bitmap=new Bitmap(image);
        }
        Interlocked.Exchange(ref context.WireAt,clock.ElapsedMilliseconds);
        // The action commits the frame state only when present invokes it and the context is still
        // open. A false result aborts this connection through OperationCanceledException.
        if(!await present(bitmap,reset,()=>{lock(context.Sync)if(!context.Closed){context.Frame=frame;context.ShownAt=clock.ElapsedMilliseconds;context.Epoch=epoch;context.CanControl=canControl;}}).ConfigureAwait(false)){throw new OperationCanceledException();}
        // Ownership has passed to present, so finally must not dispose it.
        bitmap=null;
        // After a shown frame, the connect deadline is removed and the 45 s session budget
        // restarts.
        context.Life.Token.ThrowIfCancellationRequested();context.Life.CancelAfter(Timeout.Infinite);Interlocked.Exchange(ref lastFrameAt,clock.ElapsedMilliseconds);
        if(!remembered){remembered=true;authenticated(context.Name);}
        if(firstFrame||reset)state("已连接 · "+context.Name+(canControl?"":" · 仅查看"));
        // Every displayed frame is acknowledged over the encrypted channel.
        await SendEncrypted(context,new{type="ack",frame=frame}).ConfigureAwait(false);
        }finally{if(bitmap!=null)bitmap.Dispose();Array.Clear(plain,0,plain.Length);}
      }
    }
  }
  async Task Notice(Context context,Dictionary<string,object> notice){
    string kind=Json.String(notice,"type");
    // ready is accepted once. The peer must be 16–64 characters and the name at most 50; an empty
    // name falls back to the device id.
    if(kind=="ready"){if(context.Peer.Length!=0)throw new Terminal("连接数据无效");context.Peer=Json.String(notice,"peer");string name=Json.String(notice,"name");if(context.Peer.Length<16||context.Peer.Length>64||name.Length>50)throw new Terminal("连接数据无效");context.Name=name.Length==0?device:name;return;}
    // Every later notice must echo the same peer.
    if(Json.String(notice,"peer")!=context.Peer||context.Peer.Length==0)throw new Terminal("连接已变更");
    if(kind=="rejected")throw new Terminal(Json.String(notice,"reason")=="busy"?"对方正在使用远程连接":Json.String(notice,"reason")=="too-many-attempts"?"尝试过多，请稍后重试":"密码不正确或已更新");
    // Valid only after the proof has installed Outgoing, and only once.
    if(kind=="authorized"){lock(context.Sync){if(context.Outgoing==null||context.Authorized)throw new Terminal("连接数据无效");context.Authorized=true;}state("正在接收画面");return;}
    // A challenge is accepted once, and only for this device.
    if(kind!="challenge"||context.Outgoing!=null||Json.String(notice,"device")!=device)throw new Terminal("连接数据无效");
    // Android needs exact protocol values and starts without control until a frame's flag grants
    // it; desktop needs desktopInput ≥ 2, and NaN is rejected.
    context.Android=Json.String(notice,"platform")=="android"; if(context.Android){if(Json.String(notice,"inputProtocol")!="android-touch-v1"||Json.Number(notice,"frameProtocol")!=2)throw new Terminal("请先更新对方的 AnyDesk");context.CanControl=false;}else if(Json.Number(notice,"desktopInput")<2 || double.IsNaN(Json.Number(notice,"desktopInput")))throw new Terminal("请先更新对方的 AnyDesk");
    string nonce=Json.String(notice,"nonce");byte[] salt,serverNonce;try{salt=DeviceIdentity.From64(Json.String(notice,"salt"));serverNonce=DeviceIdentity.From64(nonce);}catch(FormatException){throw new Terminal("连接数据无效");}
    // Expects a 16-byte salt, a 43-character nonce that decodes to 32 bytes, and exactly 200000
    // iterations.
    if(salt.Length!=16||nonce.Length!=43||serverNonce.Length!=32||Json.Number(notice,"iterations")!=200000)throw new Terminal("连接数据无效");
    state("正在验证密码");
    // PBKDF2-SHA256 yielding 32 bytes, run through Task.Run so the receive loop's thread does not
    // do the work.
    byte[] key=await Task.Run(()=>{using(var derive=new Rfc2898DeriveBytes(password,salt,200000,HashAlgorithmName.SHA256))return derive.GetBytes(32);}).ConfigureAwait(false);
    try{
      // A fresh resume shadows the field here. The transcript binds the device, the server nonce
      // and this resume, and the session material is an HMAC of it under the derived key.
      string resume=DeviceIdentity.Base64(CryptoBox.Random(32)); string transcript=device+":"+nonce+":"+resume; byte[] material=DeviceIdentity.Hmac(key,"session-v2:"+transcript);
      // The CryptoBoxes are installed under Sync and only if the context is still open; the
      // material is cleared either way.
      try{lock(context.Sync){if(context.Closed)throw new OperationCanceledException();context.Outgoing=new CryptoBox(material,"phone-to-host",transcript,"c2h");context.Incoming=new CryptoBox(material,"host-to-phone",transcript,"h2c");}}finally{Array.Clear(material,0,material.Length);}
      byte[] proof=DeviceIdentity.Hmac(key,"auth-v2:"+transcript);try{await SendText(context,new{type="proof",resume=resume,proof=DeviceIdentity.Base64(proof),peer=context.Peer}).ConfigureAwait(false);}finally{Array.Clear(proof,0,proof.Length);}
    }finally{Array.Clear(key,0,key.Length);}
  }
  async Task SendEncrypted(Context context,object data){
    byte[] plain=Encoding.UTF8.GetBytes(Json.Write(data));
    await context.SendGate.WaitAsync(context.Life.Token).ConfigureAwait(false);
    try{
      // Drops the message quietly if the context is stale, closed or unauthorized. The gate is
      // held across encryption and sending, so packets go out in the order they were encrypted.
      byte[] packet; lock(context.Sync){if(context!=Volatile.Read(ref current)||context.Closed||!context.Authorized)return;packet=context.Outgoing.Encrypt(plain);}
      await context.Socket.SendAsync(new ArraySegment<byte>(packet),WebSocketMessageType.Binary,true,context.Life.Token).ConfigureAwait(false);
    }finally{Array.Clear(plain,0,plain.Length);context.SendGate.Release();}
  }
  internal bool Input(string action,Dictionary<string,object> values=null){
    Context context=Volatile.Read(ref current);if(context==null)return false;
    // Release actions skip the control and freshness checks, so a held button or key can still be
    // let go.
    bool release=action=="release"||action=="buttonUp"||action=="keyUp";
    long now=clock.ElapsedMilliseconds;
    Dictionary<string,object> message=values??new Dictionary<string,object>();
    lock(context.Sync){
      if(!context.Authorized||context.Closed||context.Frame==0||(!release&&(!context.CanControl||now-context.ShownAt>450)))return false;
      // values, when given, is changed in place and tagged with the last shown frame and, for
      // Android, the epoch.
      message["type"]="input";message["action"]=action;message["frame"]=context.Frame;if(context.Android)message["epoch"]=context.Epoch;
    }
    byte[] plain=Encoding.UTF8.GetBytes(Json.Write(message));
    // A single message over 4096 bytes, or a queued total over 4096 bytes, aborts the connection:
    // two pending 3000-byte messages make 6000 and trigger it.
    if(plain.Length>4096){Array.Clear(plain,0,plain.Length);context.Abort();return false;}
    if(Interlocked.Add(ref context.PendingBytes,plain.Length)>4096){Interlocked.Add(ref context.PendingBytes,-plain.Length);Array.Clear(plain,0,plain.Length);context.Abort();return false;}
    SendInput(context,plain,now,release);
    return true;
  }
  /// <summary>
  /// async void, so every exception is turned into Abort here, and PendingBytes is always given
  /// back in finally.
  /// </summary>
  async void SendInput(Context context,byte[] plain,long queuedAt,bool release){
    bool acquired=false;
    try{
      await context.SendGate.WaitAsync(context.Life.Token).ConfigureAwait(false);acquired=true;
      byte[] packet;
      lock(context.Sync){
        if(context!=Volatile.Read(ref current)||context.Closed||!context.Authorized)return;
        // Non-release input that waited more than 150 ms for the gate aborts the connection.
        if(!release&&clock.ElapsedMilliseconds-queuedAt>150){context.Abort();return;}
        packet=context.Outgoing.Encrypt(plain);
      }
      await context.Socket.SendAsync(new ArraySegment<byte>(packet),WebSocketMessageType.Binary,true,context.Life.Token).ConfigureAwait(false);
    }catch(Exception){context.Abort();
    }finally{Array.Clear(plain,0,plain.Length);Interlocked.Add(ref context.PendingBytes,-plain.Length);if(acquired)context.SendGate.Release();}
  }
  /// <summary>
  /// Starting at SOI, walks the marker segments to the first SOF0–SOF3 and requires 8-bit precision
  /// with matching height and width. Reaching SOS or EOI first, or finding a bad length, fails. For
  /// example, FF C0 00 11 08 02 D0 05 00 gives height 720 and width 1280.
  /// </summary>
  static bool JpegSize(byte[] data,int offset,int width,int height){
    if(data[offset]!=0xFF||data[offset+1]!=0xD8)return false;
    int i=offset+2;
    while(i+4<data.Length){
      if(data[i++]!=0xFF)return false; while(i<data.Length&&data[i]==0xFF)i++; if(i>=data.Length)return false;
      // TEM and RST0–RST7 are standalone markers with no length field.
      int marker=data[i++]; if(marker==0xDA||marker==0xD9)return false; if(marker==0x01||(marker>=0xD0&&marker<=0xD7))continue;
      if(i+2>data.Length)return false;int length=data[i]*256+data[i+1];if(length<2||i+length>data.Length)return false;
      // With length ≥ 8 and i+length within the data, the reads at i+2 to i+6 stay in bounds.
      if(marker>=0xC0&&marker<=0xC3)return length>=8&&data[i+2]==8&&data[i+3]*256+data[i+4]==height&&data[i+5]*256+data[i+6]==width;
      i+=length;
    }
    return false;
  }
}
}
