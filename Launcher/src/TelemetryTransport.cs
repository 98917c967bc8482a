/*
 * Sends usage events over HTTPS while a launched game process runs. GameSessionObserver.Run waits
 * one second, then queues a first_launch event (only if not yet sent), a client_launch and a
 * heartbeat into a TelemetryReporter. It adds a heartbeat every 60 seconds while the process
 * lives, and on a normal exit queues game_exit and flushes. The reporter's worker thread sends one
 * event at a time through the transport with up to three attempts, and store.Allowed is rechecked
 * before each one. The idle event is cleared on enqueue and set once the queue is empty with
 * nothing in flight, and Flush waits on it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;

namespace PelbeTec
{
 internal sealed class HttpsTelemetryTransport:ITelemetryTransport
 {
  internal const string Endpoint="https://stats.example/api/v1/client/events";
  public bool Send(TelemetryEvent value){
   byte[] body;HttpWebRequest request=null;Timer killTimer=null;
   try
   {
    // Bodies over 2048 UTF-8 bytes are dropped without any network call.
    body=System.Text.Encoding.UTF8.GetBytes(value.Serialize());if(body.Length>2048)return false;
    // SecurityProtocol is process-wide, so this also applies to every later request in the
    // process.
    ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;request=(HttpWebRequest)WebRequest.Create(Endpoint);
    request.Method="POST";request.AllowAutoRedirect=false;request.Timeout=2000;request.ReadWriteTimeout=2000;
    request.ContentType="application/json";request.UserAgent="NORNEREN-CS-Statistics/1.0.2";request.ContentLength=body.Length;
    // The per-call timeouts cover each step on its own, so this timer aborts the request after
    // 2000 ms and bounds the whole exchange.
    killTimer=new Timer(delegate(object state){try{request.Abort();}catch{}},null,2000,Timeout.Infinite);
    using(Stream stream=request.GetRequestStream())stream.Write(body,0,body.Length);
    // Only a 2xx counts as sent; redirects are not followed, so a 3xx response gives false.
    using(HttpWebResponse response=(HttpWebResponse)request.GetResponse())return (int)response.StatusCode>=200&&(int)response.StatusCode<300;
   }
   catch{return false;}
   finally{if(killTimer!=null)killTimer.Dispose();if(request!=null)try{request.Abort();}catch{}}
  }
 }

 internal sealed class TelemetryReporter:IDisposable
 {
  /// <summary>
  /// idle starts signalled because nothing is pending; sending marks a dequeued event still being
  /// delivered and is guarded by gate.
  /// </summary>
  readonly Queue<TelemetryEvent> queue=new Queue<TelemetryEvent>();readonly object gate=new object();
  readonly AutoResetEvent wake=new AutoResetEvent(false);readonly ManualResetEvent idle=new ManualResetEvent(true);
  readonly TelemetryStore store;readonly ITelemetryTransport transport;readonly Action<int> retryDelay;readonly Thread worker;
  internal const int QueueLimit=8;
  volatile bool stopped;bool sending;
  internal TelemetryReporter(TelemetryStore state,ITelemetryTransport sender):this(state,sender,Thread.Sleep){}
  internal TelemetryReporter(TelemetryStore state,ITelemetryTransport sender,Action<int> delay)
  {store=state;transport=sender;retryDelay=delay;worker=new Thread(Work){IsBackground=true,Name="NORNEREN statistics"};worker.Start();}
  /// <summary>
  /// Returns false without queueing when consent is missing, the reporter is stopped, eight events
  /// are waiting, or a heartbeat for the same session is already pending. A stalled sender
  /// therefore holds at most one heartbeat per session.
  /// </summary>
  internal bool Enqueue(TelemetryEvent value)
  {
   if(!store.Allowed(value.Installation))return false;
   lock(gate)
   {
    if(stopped||queue.Count>=QueueLimit)return false;
    if(value.Kind=="heartbeat")foreach(TelemetryEvent pending in queue)if(pending.Kind=="heartbeat"&&pending.Session==value.Session)return false;
    // idle is reset under the lock, so Flush cannot see idle between this enqueue and the worker
    // taking the item.
    queue.Enqueue(value);idle.Reset();
   }
   wake.Set();return true;
  }
  void Work()
  {
   try
   {
    while(!stopped)
    {
     TelemetryEvent value=null;lock(gate){if(queue.Count>0){value=queue.Dequeue();sending=true;}else if(!sending)idle.Set();}
     // The one-second wait lets the loop recheck stopped even when no wake signal arrives.
     if(value==null){wake.WaitOne(1000);continue;}
     // Example: fail, wait 250 ms, fail, wait 1000 ms, fail, and the event is dropped with no wait
     // after the third attempt.
     for(int attempt=0;attempt<3&&!stopped;attempt++)
     {
      // If consent is withdrawn between attempts, the event is dropped.
      if(!store.Allowed(value.Installation)){break;}
      bool sent=false;try{sent=transport.Send(value);}catch{}
      // A delivered first_launch is recorded with its event id, so later runs do not queue it
      // again.
      if(sent){if(value.Kind=="first_launch")store.AcknowledgeFirst(value.Installation,value.EventId);break;}
      if(attempt<2&&!stopped)retryDelay(attempt==0?250:1000);
     }
     lock(gate){sending=false;if(queue.Count==0)idle.Set();}
    }
   }
   finally{lock(gate){queue.Clear();sending=false;idle.Set();}}
  }
  internal bool Flush(int milliseconds){return idle.WaitOne(milliseconds);} 
  internal int Pending(){lock(gate){return queue.Count+(sending?1:0);}}
  /// <summary>
  /// Waits at most 2500 ms for the worker, which may still be inside a send.
  /// </summary>
  public void Dispose(){stopped=true;lock(gate)queue.Clear();wake.Set();worker.Join(2500);}
 }

 internal static class GameSessionObserver
 {
  internal const int ConfirmationMilliseconds=1000;
  internal const int HeartbeatMilliseconds=60000;
  internal static void Run(TelemetryStore store,ITelemetryTransport transport,string version,int build,Func<bool> alive,Func<long> elapsed,Action<int> wait)
  {
   TelemetryPreferences prefs=store.Load();if(!prefs.enabled||!store.Allowed(prefs.norneren_id)||!alive())return;
   // A process that exits within the first second sends nothing.
   wait(ConfirmationMilliseconds);if(!alive()||!store.Allowed(prefs.norneren_id))return;
   string session=Guid.NewGuid().ToString("D");TelemetryReporter reporter=new TelemetryReporter(store,transport);
   try
   {
    // first_launch reuses the stored event id and has no session, so a resend on a later launch
    // carries the same id.
    if(!prefs.first_launch_sent)reporter.Enqueue(new TelemetryEvent("first_launch",prefs.norneren_id,prefs.first_event_id,null,version,build));
    reporter.Enqueue(new TelemetryEvent("client_launch",prefs.norneren_id,Guid.NewGuid().ToString("D"),session,version,build));
    reporter.Enqueue(new TelemetryEvent("heartbeat",prefs.norneren_id,Guid.NewGuid().ToString("D"),session,version,build));
    long heartbeat=elapsed();bool stopped=false;
    while(alive())
    {
     if(!store.Allowed(prefs.norneren_id)){stopped=true;break;}
     // Example: with one-second waits, a heartbeat last sent at 0 ms is due again once elapsed
     // reaches 60,000 ms.
     long now=elapsed();if(now-heartbeat>=HeartbeatMilliseconds){reporter.Enqueue(new TelemetryEvent("heartbeat",prefs.norneren_id,Guid.NewGuid().ToString("D"),session,version,build));heartbeat=now;}
     wait(ConfirmationMilliseconds);
    }
    // game_exit is sent only when the loop ended because the process exited and consent still
    // holds.
    if(!stopped&&store.Allowed(prefs.norneren_id)){reporter.Enqueue(new TelemetryEvent("game_exit",prefs.norneren_id,Guid.NewGuid().ToString("D"),session,version,build));reporter.Flush(2500);}
   }
   finally{reporter.Dispose();}
  }
  internal static void Observe(Process process,TelemetryStore store,string version,int build)
  {
   try
   {
    Stopwatch timer=Stopwatch.StartNew();
    // The exit check and elapsed time come from the process and a Stopwatch, and any exception is
    // swallowed.
    Run(store,new HttpsTelemetryTransport(),version,build,delegate(){return !process.HasExited;},delegate(){return timer.ElapsedMilliseconds;},Thread.Sleep);
   }
   catch{}
  }
 }
}
