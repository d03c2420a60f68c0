/*
 * Downloads a batch of files described by a JSON job, either over HTTPS or by copying a local
 * file, into validated paths under each entry's root. Run checks every entry, then keeps up to
 * four Transfer tasks going at once while it prints progress lines; Main starts it with a handler
 * that does not follow redirects. Each Transfer writes to a ".part" file, resumes it with a Range
 * request, hashes every byte and renames it over the target only after the size and digest match.
 * Pause and cancel come from marker files polled by a timer, and the end of standard input means
 * the owner has exited.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Win32.SafeHandles;

namespace Dravira.Downloads {
 /// <summary>
 /// Holds the shared control flags and per-entry State records; every State change and every output
 /// line is made under gate, because the transfer tasks and the Run loop touch them from different
 /// threads.
 /// </summary>
 public sealed class Downloader {
  readonly Job job; readonly Func<HttpMessageHandler> factory; readonly Action<string> output;
  [DllImport("kernel32.dll",SetLastError=true)] static extern bool GetFileInformationByHandle(SafeFileHandle h,out FileIdentity info);

  [StructLayout(LayoutKind.Sequential)] struct FileIdentity { public uint attributes; public System.Runtime.InteropServices.ComTypes.FILETIME created,accessed,written;public uint volume,sizeHigh,sizeLow,links,indexHigh,indexLow; }
  [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode)] static extern uint GetFinalPathNameByHandle(SafeFileHandle h,StringBuilder name,uint length,uint flags);
  [DllImport("kernel32.dll",SetLastError=true)] static extern bool IsWow64Process2(IntPtr process,out ushort processMachine,out ushort nativeMachine);
  /// <summary>
  /// The timer in Run calls this every 50 ms. A flag is 1 only while its marker file exists, so
  /// deleting the pause file resumes and an empty path turns the control off.
  /// </summary>
  void PollControl(){ Interlocked.Exchange(ref pauseRequested,string.IsNullOrEmpty(job.pause)||!File.Exists(job.pause)?0:1);Interlocked.Exchange(ref cancelRequested,string.IsNullOrEmpty(job.cancel)||!File.Exists(job.cancel)?0:1);} 
  int pauseRequested,cancelRequested;
  Timer signals;
  int ownerClosed;
  readonly Dictionary<Entry,State> states=new Dictionary<Entry,State>();
  readonly object gate=new object();readonly Stopwatch clock=Stopwatch.StartNew();
  /// <summary>
  /// When a parent id is given, a background task reads standard input until end of stream. A
  /// closed pipe is then taken to mean the parent has exited, and Control stops all work with
  /// INSTALL-PARENT-EXITED.
  /// </summary>
  public Downloader(Job job,Func<HttpMessageHandler> factory,Action<string> output){this.job=job;this.factory=factory;this.output=output;if(job.parentId>0){Task.Run(()=>{try{while(Console.In.ReadLine()!=null){}}finally{Interlocked.Exchange(ref ownerClosed,1);}});}}
  /// <summary>
  /// Redirects are not followed automatically, so Transfer can check every hop with Redirect.
  /// Decompression is off, so the bytes on disk are the bytes the server sent.
  /// </summary>
  public static HttpMessageHandler Network(){return new HttpClientHandler{AllowAutoRedirect=false,AutomaticDecompression=DecompressionMethods.None};}
  /// <summary>
  /// Checks that the opened handle really refers to the requested file. It must have exactly one
  /// hard link, and its final path must equal the requested full path in \\?\ form, compared
  /// without regard to case. A name reached through a link or a different path throws.
  /// </summary>
  static void Writable(FileStream stream,string file){FileIdentity identity;StringBuilder actual=new StringBuilder(32768);uint length=GetFinalPathNameByHandle(stream.SafeFileHandle,actual,(uint)actual.Capacity,0);if(!GetFileInformationByHandle(stream.SafeFileHandle,out identity)||identity.links!=1||length==0||length>=actual.Capacity||!string.Equals(actual.ToString(),Native(Path.GetFullPath(file)),StringComparison.OrdinalIgnoreCase))throw Fail("DOWNLOAD-UNSAFE-FILE-HANDLE");}
  static Exception Fail(string code){return new IOException(code);}
  /// <summary>
  /// Adds the long-path prefix: C:\x becomes \\?\C:\x and \\server\share becomes
  /// \\?\UNC\server\share. Paths that already start with \\?\ are returned unchanged.
  /// </summary>
  static string Native(string file){if(file.StartsWith(@"\\?\"))return file;return file.StartsWith(@"\\")?@"\\?\UNC\"+file.Substring(2):@"\\?\"+file;}
  /// <summary>
  /// Walks from the full path up through each parent directory to the root. It throws if any part
  /// that exists is a reparse point such as a symlink or junction; parts that do not exist yet are
  /// skipped.
  /// </summary>
  static void Safe(string file){for(string current=Path.GetFullPath(file);!string.IsNullOrEmpty(current);current=Path.GetDirectoryName(current)){if((File.Exists(Native(current))||Directory.Exists(Native(current)))&&(File.GetAttributes(Native(current))&FileAttributes.ReparsePoint)!=0)throw Fail("DOWNLOAD-REPARSE-PATH");}}
  /// <summary>
  /// The relative path may not be rooted or contain ".", "..", a colon, or a segment ending in a
  /// space or dot. After it is combined with the root, it must still lie strictly inside that root.
  /// For example, a root of D:\m and a relative path of a/b.bin give D:\m\a\b.bin; the ".part" path
  /// is checked as well.
  /// </summary>
  public static string Destination(Entry e){if(string.IsNullOrWhiteSpace(e.root)||string.IsNullOrWhiteSpace(e.relative)||Path.IsPathRooted(e.relative)||e.relative.Split('/','\\').Any(p=>p==".."||p=="."||p.Contains(":")||p.EndsWith(" ")||p.EndsWith(".")))throw Fail("DOWNLOAD-PATH-INVALID");string root=Path.GetFullPath(e.root).TrimEnd('\\'),target=Path.GetFullPath(Path.Combine(root,e.relative));if(!target.StartsWith(root+"\\",StringComparison.OrdinalIgnoreCase))throw Fail("DOWNLOAD-PATH-ESCAPE");Safe(target);Safe(target+".part");return target;}
  /// <summary>
  /// Accepts only absolute https URLs on the default port, with no user info and no fragment.
  /// </summary>
  static Uri Secure(string value){Uri uri;if(!Uri.TryCreate(value,UriKind.Absolute,out uri)||uri.Scheme!=Uri.UriSchemeHttps||!string.IsNullOrEmpty(uri.UserInfo)||!uri.IsDefaultPort||!string.IsNullOrEmpty(uri.Fragment))throw Fail("DOWNLOAD-HTTPS-REQUIRED");return uri;}
  /// <summary>
  /// Allows a URL only if its host and path match one of the fixed patterns; the two local-file
  /// entries must also match an exact path, size and digest. The size must lie between 1 byte and 1
  /// TiB (1,099,511,627,776). An entry whose digest is not 64 hex digits passes only under the
  /// publisher and host exception tested at the end.
  /// </summary>
  public static void Source(Entry e){Uri uri=Secure(e.url);string path=uri.AbsolutePath;bool qwen=uri.Host=="huggingface.co"&&Regex.IsMatch(path,@"^/Qwen/Qwen-Image-2\.1/resolve/[a-f0-9]{40}/[^?]+$");bool upscaler=!string.IsNullOrEmpty(e.local)&&uri.Query==""&&uri.Host=="objectstorage.us-phoenix-1.oraclecloud.com"&&((path=="/n/ax6ygfvpvzka/b/open-modeldb-files/o/2x-spanx2-ch48.pth"&&e.bytes==8942586&&e.sha256=="0b20caeea7af5507ec3bdc63ff5a141a28506279d2cfec909c417ecb308d3f93")||(path=="/n/ax6ygfvpvzka/b/open-modeldb-files/o/4x-spanx4-ch48.pth"&&e.bytes==9004922&&e.sha256=="c79e716b8eb24182c1d7fcc74fa10ae074bdb34fee7c6e67c73053ff5498c667"));bool allowed=qwen||upscaler||(uri.Host=="www.python.org"&&path.StartsWith("/ftp/python/3.13.13/",StringComparison.Ordinal))||(uri.Host=="files.pythonhosted.org"&&path.StartsWith("/packages/",StringComparison.Ordinal))||(uri.Host=="pypi.nvidia.com"&&path.StartsWith("/nvtorch_oot_nightly/",StringComparison.Ordinal))||(uri.Host=="codeload.github.com"&&Regex.IsMatch(path,@"^/huggingface/diffusers/zip/[a-f0-9]{40}$"))||(uri.Host=="github.com"&&path.StartsWith("/electron/electron/releases/download/",StringComparison.Ordinal));bool digest=Regex.IsMatch(e.sha256??"",@"\A[a-fA-F0-9]{64}\z");if(!allowed)throw Fail("DOWNLOAD-SOURCE-NOT-APPROVED");if(e.bytes<=0||e.bytes>1099511627776||(!digest&&(e.publisher!="NVIDIA Corporation"||uri.Host!="us.download.nvidia.com")))throw Fail("DOWNLOAD-IDENTITY-INVALID");}
  /// <summary>
  /// The redirect target must itself pass Secure. It is accepted if it stays on the original host,
  /// goes to one of the listed sibling or asset hosts for that origin, or moves between the two
  /// paired download hosts. The check is always made against the first URL, not the previous hop.
  /// </summary>
  public static bool Redirect(Uri original,Uri next){Secure(next.AbsoluteUri);bool trusted=(original.Host=="github.com"||original.Host=="pypi.nvidia.com")?((next.Host=="github.com"&&next.AbsolutePath.StartsWith("/NVIDIA/pytorch-windows-ci/releases/download/",StringComparison.Ordinal))||next.Host=="release-assets.githubusercontent.com"||next.Host=="objects.githubusercontent.com"||next.Host=="developer.download.nvidia.com"):false;return trusted||next.Host==original.Host||(original.Host=="huggingface.co"&&(next.Host.EndsWith(".hf.co",StringComparison.Ordinal)||next.Host.EndsWith(".huggingface.co",StringComparison.Ordinal)))||((original.Host=="download.pytorch.org"||original.Host=="download-r2.pytorch.org")&&(next.Host=="download.pytorch.org"||next.Host=="download-r2.pytorch.org"));}
  /// <summary>
  /// With release true, a pause throws Paused so the transfer drops its file and connection. With
  /// release false, the thread blocks in 200 ms steps and still checks for cancel or parent exit.
  /// </summary>
  void Control(bool release){
   if(Volatile.Read(ref cancelRequested)!=0)throw new OperationCanceledException("INSTALL-CANCELLED: stopping transfers for rollback");
   if(Volatile.Read(ref ownerClosed)!=0)throw new OperationCanceledException("INSTALL-PARENT-EXITED");
   while(Volatile.Read(ref pauseRequested)!=0){if(release)throw new Paused();ControlCancel();Thread.Sleep(200);} 
  }
  void ControlCancel(){if(Volatile.Read(ref cancelRequested)!=0)throw new OperationCanceledException("INSTALL-CANCELLED");if(Volatile.Read(ref ownerClosed)!=0)throw new OperationCanceledException("INSTALL-PARENT-EXITED");} 
  /// <summary>
  /// Polls the task in 100 ms waits so that pause and cancel are seen during slow network calls.
  /// DOWNLOAD-READ-TIMEOUT fires once 60 seconds have passed since Wait was entered. On any
  /// exception it cancels the token and observes the task's fault, so an abandoned task does not
  /// raise an unobserved exception.
  /// </summary>
  T Wait<T>(Task<T> task,CancellationTokenSource stop){Stopwatch quiet=Stopwatch.StartNew();try{while(!task.IsCompleted){Control(true);if(quiet.Elapsed.TotalSeconds>60)throw Fail("DOWNLOAD-READ-TIMEOUT");try{task.Wait(100);}catch(AggregateException){break;}}Control(true);return task.GetAwaiter().GetResult();}catch{stop.Cancel();task.ContinueWith(t=>{var _=t.Exception;},TaskContinuationOptions.OnlyOnFaulted);throw;}}
  /// <summary>
  /// done replaces the byte position, but received is added to the running total. Run derives
  /// speeds from the growth of received, so only bytes read from the network count toward the rate.
  /// </summary>
  void Set(Entry e,long done,long received,string stage){lock(gate){State state=states[e];state.done=done;state.received+=received;state.stage=stage;}}
  /// <summary>
  /// Each event is a single line: the HAVALDOWNLOAD: prefix followed by JSON. The lock keeps lines
  /// from different tasks from mixing.
  /// </summary>
  void Emit(object value){lock(gate)output("HAVALDOWNLOAD:"+new JavaScriptSerializer().Serialize(value));}
  /// <summary>
  /// Hashes from the stream's current position to its end in 4 MiB blocks, checking for pause or
  /// cancel between blocks. It returns lowercase hex to match the lowered expected digest.
  /// </summary>
  string Digest(FileStream stream,SHA256 sha,Entry e,long done){byte[] buffer=new byte[4<<20];int read;while((read=stream.Read(buffer,0,buffer.Length))>0){Control(true);sha.TransformBlock(buffer,0,read,buffer,0);Set(e,done,0,"Verifying saved bytes");}sha.TransformFinalBlock(new byte[0],0,0);return BitConverter.ToString(sha.Hash).Replace("-","").ToLowerInvariant();}
  /// <summary>
  /// Reuse needs an expected digest, an existing file of exactly the expected size and a matching
  /// hash. Without a digest the file is always downloaded again.
  /// </summary>
  bool Verified(string file,Entry e){if(string.IsNullOrEmpty(e.sha256)||!File.Exists(Native(file))||new FileInfo(Native(file)).Length!=e.bytes)return false;using(FileStream stream=File.OpenRead(Native(file)))using(SHA256 sha=SHA256.Create())return Digest(stream,sha,e,e.bytes)==e.sha256.ToLowerInvariant();}
  /// <summary>
  /// Marks the entry Paused before blocking, so that Run can tell when every transfer has come to
  /// rest.
  /// </summary>
  void AwaitReady(Entry e){if(Volatile.Read(ref pauseRequested)!=0)Set(e,states[e].done,0,"Paused");Control(false);} 
  /// <summary>
  /// The attempt counter goes up only after AwaitReady returns, and a Paused exception takes it
  /// back down. A pause therefore never uses up a retry. After a failure the wait is min(30,
  /// 2^attempt) seconds: 2 s after attempt 1, 8 s after attempt 3 and 30 s from attempt 5 on.
  /// Cancel and parent exit are thrown again at once and are never retried. A ".part" file longer
  /// than the expected size is cleared. One exactly the expected size is only hashed again, and a
  /// shorter one resumes at its length. For a resume, a 206 reply must cover exactly offset through
  /// bytes-1. A 200 reply restarts the file from zero. The bytes already saved are hashed first, so
  /// the final digest covers the whole file.
  /// </summary>
  void Transfer(Entry e){string target=Destination(e),partial=target+".part";int attempt=0;while(attempt<job.attempts){try{AwaitReady(e);attempt++;Set(e,states[e].done,0,"Connecting");Emit(new{type="started",file=e.relative,attempt});Safe(target);Safe(partial);Directory.CreateDirectory(Native(Path.GetDirectoryName(target)));if(Verified(target,e)){Set(e,e.bytes,0,"Verified reuse");Emit(new{type="verified",name=Path.GetFileName(target),path=target,bytes=e.bytes});break;}using(FileStream stream=new FileStream(Native(partial),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None,1<<22,FileOptions.SequentialScan)){Writable(stream,partial);if(stream.Length>e.bytes)stream.SetLength(0);long offset=stream.Length;Set(e,offset,0,"Preparing transfer");if(offset>0)Emit(new{type="resume",file=e.relative,offset,total=e.bytes});using(SHA256 sha=SHA256.Create()){byte[] buffer=new byte[1<<22];if(offset==e.bytes){var saved=Digest(stream,sha,e,offset);if(!string.IsNullOrEmpty(e.sha256)&&saved!=e.sha256.ToLowerInvariant()){stream.SetLength(0);throw Fail("DOWNLOAD-HASH-MISMATCH");}}else using(CancellationTokenSource stop=new CancellationTokenSource()){if(!string.IsNullOrEmpty(e.local)){Safe(e.local);using(FileStream source=File.OpenRead(Native(e.local))){stream.SetLength(0);offset=0;Copy(source,stream,sha,e,ref offset,buffer,stop,false);}}else using(HttpClient client=new HttpClient(factory(),true)){client.Timeout=Timeout.InfiniteTimeSpan;Uri original=Secure(e.url),request=original;HttpResponseMessage response=null;try{for(int redirect=0;redirect<=10;redirect++){using(HttpRequestMessage message=new HttpRequestMessage(HttpMethod.Get,request)){message.Headers.TryAddWithoutValidation("Accept-Encoding","identity");if(offset>0)message.Headers.Range=new RangeHeaderValue(offset,null);response=Wait(client.SendAsync(message,HttpCompletionOption.ResponseHeadersRead,stop.Token),stop);}int status=(int)response.StatusCode;if(status<300||status>=400)break;Uri location=response.Headers.Location;if(location==null)throw Fail("DOWNLOAD-REDIRECT-MISSING");var next=location.IsAbsoluteUri?location:new Uri(request,location);if(!Redirect(original,next))throw Fail("DOWNLOAD-REDIRECT-NOT-APPROVED");response.Dispose();response=null;request=next;if(redirect==10)throw Fail("DOWNLOAD-REDIRECT-LIMIT");}int statusCode=(int)response.StatusCode;if(statusCode==206){var range=response.Content.Headers.ContentRange;if(range==null||range.Unit!="bytes"||range.From!=offset||range.To!=e.bytes-1||range.Length!=e.bytes){stream.SetLength(0);throw Fail("DOWNLOAD-RESUME-RANGE-INVALID");}}else if(statusCode==200){if(offset>0)Emit(new{type="restart",file=e.relative,reason="Server ignored Range; restarting this file",offset});offset=0;stream.SetLength(0);}else throw Fail("DOWNLOAD-HTTP-"+statusCode);if(response.Content.Headers.ContentEncoding.Count>0||(response.Content.Headers.ContentLength.HasValue&&response.Content.Headers.ContentLength.Value!=e.bytes-offset))throw Fail("DOWNLOAD-SIZE-INVALID");stream.Position=0;while(stream.Position<offset){int old=stream.Read(buffer,0,(int)Math.Min(buffer.Length,offset-stream.Position));if(old<=0)break;Control(true);sha.TransformBlock(buffer,0,old,buffer,0);}stream.Position=offset;Set(e,offset,0,"Downloading");using(Stream body=Wait(response.Content.ReadAsStreamAsync(),stop))Copy(body,stream,sha,e,ref offset,buffer,stop,true);}finally{if(response!=null)response.Dispose();}}sha.TransformFinalBlock(new byte[0],0,0);}string actual=BitConverter.ToString(sha.Hash).Replace("-","").ToLowerInvariant();if(offset!=e.bytes)throw Fail("DOWNLOAD-INCOMPLETE");if(!string.IsNullOrEmpty(e.sha256)&&actual!=e.sha256.ToLowerInvariant()){stream.SetLength(0);throw Fail("DOWNLOAD-HASH-MISMATCH");}}stream.Flush(true);}Control(true);Safe(target);Safe(partial);if(!string.IsNullOrEmpty(e.sha256)){if(File.Exists(Native(target)))File.Replace(Native(partial),Native(target),null);else File.Move(Native(partial),Native(target));}Set(e,e.bytes,0,"Verified");Emit(new{type="verified",name=Path.GetFileName(target),path=target,bytes=e.bytes});}catch(Paused){attempt--;Set(e,states[e].done,0,"Paused");AwaitReady(e);continue;}catch(OperationCanceledException){Set(e,states[e].done,0,"Stopped");throw;}catch(Exception error){Set(e,states[e].done,0,"Retrying");Emit(new{type="retry",file=Path.GetFileName(target),attempt,message=error.Message,detail=error.ToString()});if(attempt>=job.attempts){Set(e,states[e].done,0,"Failed");throw;}var waiting=Stopwatch.StartNew();while(waiting.Elapsed.TotalSeconds<Math.Min(30,Math.Pow(2,attempt))){AwaitReady(e);Thread.Sleep(200);}continue;}break;}}
  /// <summary>
  /// Checks for overflow before writing, so the file never grows past the expected size. Only
  /// network reads are added to received, so copies from a local file do not count toward the
  /// speed.
  /// </summary>
  void Copy(Stream input,FileStream target,SHA256 sha,Entry e,ref long offset,byte[] buffer,CancellationTokenSource stop,bool network){int read;while((read=Wait(input.ReadAsync(buffer,0,buffer.Length,stop.Token),stop))>0){if(offset+read>e.bytes){target.SetLength(0);throw Fail("DOWNLOAD-TOO-LARGE");}target.Write(buffer,0,read);sha.TransformBlock(buffer,0,read,buffer,0);offset+=read;Set(e,offset,network?read:0,network?"Downloading":"Verifying bundled component");}}
  /// <summary>
  /// Rejects the job unless schemaVersion is 1, there are at most 4096 entries and attempts is 1 to
  /// 10. Every entry must pass Source and Destination, and no two entries may share a target or
  /// ".part" path (case-insensitive) before any transfer starts.
  /// </summary>
  public void Run(){if(job.schemaVersion!=1||job.entries==null||job.entries.Length>4096||job.attempts<1||job.attempts>10)throw Fail("DOWNLOAD-JOB-INVALID");HashSet<string> destinations=new HashSet<string>(StringComparer.OrdinalIgnoreCase);foreach(Entry e in job.entries){Source(e);string target=Destination(e);if(!destinations.Add(target)||!destinations.Add(target+".part"))throw Fail("DOWNLOAD-DESTINATION-CONFLICT");states.Add(e,new State{entry=e});}
   // Raises the thread-pool minimums to 16 so that blocking transfer threads and the timer
   // callback do not wait for slow thread creation.
   int minimumWorkers,minimumIo;ThreadPool.GetMinThreads(out minimumWorkers,out minimumIo);ThreadPool.SetMinThreads(Math.Max(16,minimumWorkers),Math.Max(16,minimumIo));
   PollControl();
   signals=new Timer(_=>PollControl(),null,50,50);
   // Each pass gathers finished tasks and saves their errors. Unless paused, it fills free slots
   // from the queue, then emits a progress line and waits up to 500 ms. Speed is the change in
   // received divided by the time since the last pass; for example, 1,000,000 bytes over 0.5 s
   // gives 2,000,000 B/s. remaining is in seconds, or -1 when the rate is zero. The control state
   // is Pausing until every entry reaches a resting stage. In finally, setting ownerClosed makes
   // running tasks stop at their next Control call, and Run waits up to 10 seconds for them.
   Queue<Entry> pending=new Queue<Entry>(job.entries);Dictionary<int,Task> active=new Dictionary<int,Task>();List<Exception> errors=new List<Exception>();State[] slots=new State[4];long[] previousSlot=new long[slots.Length];long previous=0;double previousClock=0;string controlState="";try{while(pending.Count>0||active.Count>0){ControlCancel();foreach(int slot in active.Keys.ToArray()){if(active[slot].IsCompleted){Task task=active[slot];active.Remove(slot);try{task.GetAwaiter().GetResult();}catch(Exception error){errors.Add(error);}}}bool released=Volatile.Read(ref pauseRequested)==0;if(released)for(int slot=0;slot<slots.Length&&pending.Count>0;slot++){if(!active.ContainsKey(slot)){Entry entry=pending.Dequeue();lock(gate){states[entry].slot=slot;slots[slot]=states[entry];previousSlot[slot]=0;states[entry].stage="Connecting";}active.Add(slot,Task.Run(()=>Transfer(entry)));}}long done=0,total=0,received=0;List<object> items=new List<object>();double now=clock.Elapsed.TotalSeconds;double interval=Math.Max(.001,now-previousClock);bool allStopped=false;string observedControl;lock(gate){foreach(State state in states.Values){done+=state.done;total+=state.entry.bytes;received+=state.received;}allStopped=states.Values.All(state=>state.stage=="Queued"||state.stage=="Paused"||state.stage=="Verified"||state.stage=="Verified reuse"||state.stage=="Failed"||state.stage=="Stopped");observedControl=released?"Downloading":(allStopped?"Paused":"Pausing");for(int slot=0;slot<slots.Length;slot++){State state=slots[slot];long slotRate=state==null?0:(long)((state.received-previousSlot[slot])/interval);previousSlot[slot]=state==null?0:state.received;items.Add(new{slot,file=state==null?"Waiting for download":Path.GetFileName(state.entry.relative),done=state==null?0:state.done,total=state==null?0:state.entry.bytes,bytesPerSecond=Math.Max(0,slotRate),stage=state==null?"Waiting":state.stage});}}long rate=Math.Max(0,(long)((received-previous)/interval));previous=received;previousClock=now;if(observedControl!=controlState){Emit(new{type="control",state=observedControl});controlState=observedControl;}Emit(new{type="progress",done,total,bytesPerSecond=rate,remaining=rate>0?(total-done)/rate:-1,control=observedControl,items});if(active.Count>0)Task.WaitAny(active.Values.ToArray(),500);}if(errors.Count>0)throw new AggregateException("DOWNLOAD-FAILED: "+string.Join("; ",errors.Select(e=>e.Message)),errors);}finally{if(signals!=null)signals.Dispose();Interlocked.Exchange(ref ownerClosed,1);if(active.Count>0){Emit(new{type="control",state="Stopping"});try{if(!Task.WaitAll(active.Values.ToArray(),10000))throw Fail("DOWNLOAD-STOP-TIMEOUT");}catch(AggregateException){}}}}
  /// <summary>
  /// Runs only as a native ARM64 process: processMachine 0 means the process is not under WOW64,
  /// and 0xAA64 is the ARM64 machine type. The request file may be at most 8 MiB (1&lt;&lt;23
  /// bytes). A parent id and redirected standard input are required. Any failure is printed as an
  /// error event, and the exit code is 1.
  /// </summary>
  public static int Main(string[] args){Console.OutputEncoding=new UTF8Encoding(false);ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;ServicePointManager.DefaultConnectionLimit=16;ServicePointManager.Expect100Continue=false;try{ushort processMachine,nativeMachine;if(!IsWow64Process2(new IntPtr(-1),out processMachine,out nativeMachine)||processMachine!=0||nativeMachine!=0xAA64)throw Fail("SPARK-NATIVE-ARM64-DOWNLOADER-REQUIRED");if(args.Length==1&&args[0]=="--self-check"){Console.WriteLine("SPARK-DOWNLOADER: native ARM64 verified");return 0;}if(args.Length!=1||new FileInfo(args[0]).Length>1<<23)throw Fail("DOWNLOAD-REQUEST-INVALID");JavaScriptSerializer serializer=new JavaScriptSerializer{MaxJsonLength=1<<23};Job job=serializer.Deserialize<Job>(File.ReadAllText(args[0]));if(job.parentId<=0||!Console.IsInputRedirected)throw Fail("DOWNLOAD-PARENT-REQUIRED");new Downloader(job,Network,Console.WriteLine).Run();return 0;}catch(Exception error){Console.WriteLine("HAVALDOWNLOAD:"+new JavaScriptSerializer().Serialize(new{type="error",message=error.Message}));return 1;}}
 }
}
