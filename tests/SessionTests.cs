using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PrivateRemote.Stubs;
using Xunit;
namespace PrivateRemote.Tests {
// Each test runs ViewerSession with the callbacks ViewerWindow gives it against the stand-in on a free loopback port.
public class SessionTests:IDisposable {
  readonly List<string> states=new List<string>(),lines=new List<string>(),notices=new List<string>();readonly List<Size> sizes=new List<Size>();
  readonly List<Action> cleanup=new List<Action>();string authenticated;RelayStandIn standIn;
  ViewerSession Connect(string password="right",bool android=false,bool viewOnly=false,string notice=null){
    standIn=new RelayStandIn("dev-1","right","测试电脑",android,viewOnly,notice,line=>{lock(lines)lines.Add(line);});
    // Start(0) lets the system choose a free port and returns it, so tests never compete for a
    // fixed one.
    Environment.SetEnvironmentVariable("PRIVATEREMOTE_SERVER","ws://127.0.0.1:"+standIn.Start(0));
    var session=new ViewerSession("dev-1",password,state=>{lock(states)states.Add(state);},(bitmap,reset,commit)=>{lock(sizes)sizes.Add(bitmap.Size);commit();bitmap.Dispose();return Task.FromResult(true);},name=>authenticated=name,text=>{lock(notices)notices.Add(text);});
    var run=session.Run();var device=standIn;cleanup.Add(()=>{session.Stop();device.Stop();run.Wait(5000);});
    return session;
  }
  /// <summary>
  /// Polls every 20 ms for up to 1000 tries, about 20 seconds, then asserts once more so a timeout
  /// fails the test.
  /// </summary>
  static void Until(Func<bool> condition){for(int i=0;i<1000&&!condition();i++)Thread.Sleep(20);Assert.True(condition());}
  string[] Inputs(){lock(lines)return lines.Where(line=>line.StartsWith("{")).ToArray();}
  int Count(string state){lock(states)return states.Count(x=>x==state);}
  public void Dispose(){foreach(var action in cleanup)action();}
  [Fact] public async Task ConnectsWithTheRightPasswordAndEndsOnAWrongOne(){
    Connect();Until(()=>Count("已连接 · 测试电脑")==1);Assert.Equal("测试电脑",authenticated);
    var session=new ViewerSession("dev-1","wrong",state=>{lock(states)states.Add(state);},(bitmap,reset,commit)=>Task.FromResult(false),name=>{},text=>{});
    // WhenAny returns run only if it finished before the 20 s delay, so Assert.Same proves Run
    // ended on its own, leaving the password message as the last state.
    var run=session.Run();Assert.Same(run,await Task.WhenAny(run,Task.Delay(20000)));Assert.Equal("密码不正确或已更新",states.Last());
  }
  [Fact] public void ShowsFramesAtTheDeviceSize(){
    var session=Connect();Until(()=>session.Fresh);
    lock(sizes)Assert.All(sizes,size=>Assert.Equal(new Size(800,500),size));
  }
  [Fact] public void ReconnectsWhenTheRelayDrops(){
    Connect();Until(()=>Count("已连接 · 测试电脑")==1);
    // Drop closes the open sockets but keeps the listener, so a second connected state can only
    // come from a new connection.
    standIn.Drop();Until(()=>Count("正在重连")>=1);Until(()=>Count("已连接 · 测试电脑")==2);
  }
  [Fact] public void SendsMouseKeyAndTextInputOnlyAfterTheFirstFrame(){
    // Before Fresh, Input must refuse and return false.
    var session=Connect();Assert.False(session.Input("keyDown",new Dictionary<string,object>{{"vk",65},{"extended",false}}));
    Until(()=>session.Fresh);
    Assert.True(session.Input("buttonDown",new Dictionary<string,object>{{"x",.5},{"y",.25},{"button","left"}}));
    Assert.True(session.Input("keyDown",new Dictionary<string,object>{{"vk",13},{"extended",false}}));
    Assert.True(session.Input("text",new Dictionary<string,object>{{"text","你好"}}));
    // Inputs are parsed back so fields compare by value; Json.Number returns double, so .25 and 13
    // are compared as doubles.
    Until(()=>Inputs().Length==3);var sent=Inputs().Select(Json.Read).ToArray();
    Assert.Equal(new[]{"buttonDown","keyDown","text"},sent.Select(x=>Json.String(x,"action")));Assert.All(sent,x=>Assert.True(Json.Number(x,"frame")>=1));
    Assert.Equal(.25,Json.Number(sent[0],"y"));Assert.Equal(13,Json.Number(sent[1],"vk"));Assert.Equal("你好",Json.String(sent[2],"text"));
  }
  [Fact] public void AndroidSendsNavigationWithTheEpochAndHonoursViewOnly(){
    var session=Connect(android:true,notice:"对方已确认");Until(()=>session.Fresh);Assert.True(session.IsAndroid);
    Assert.True(session.Input("nav",new Dictionary<string,object>{{"key","back"}}));
    Until(()=>Inputs().Length==1);var nav=Json.Read(Inputs()[0]);Assert.Equal("back",Json.String(nav,"key"));Assert.Equal(1,Json.Number(nav,"epoch"));
    Assert.Equal(new[]{"对方已确认"},notices);
    session=Connect(android:true,viewOnly:true);Until(()=>Count("已连接 · 测试电脑 · 仅查看")==1);
    Assert.False(session.Input("nav",new Dictionary<string,object>{{"key","home"}}));Assert.True(session.Input("release"));
    Until(()=>Inputs().Length==2);Assert.Equal("release",Json.String(Json.Read(Inputs()[1]),"action"));
  }
}
}
