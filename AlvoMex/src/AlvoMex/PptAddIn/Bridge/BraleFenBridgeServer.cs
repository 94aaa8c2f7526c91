/*
 * Runs a named-pipe server on a background thread that lets another process query and drive the
 * PowerPoint add-in, one newline-terminated request and one JSON reply line per connection. Each
 * loop pass creates a pipe instance, waits for a client, reads one line within five seconds,
 * routes it through HandleRequest, and stamps the reply with the host kind and process id before
 * writing it. A request is either a plain keyword or colon-separated command, or a JSON envelope
 * that is unwrapped to a command, given to the feature RPC executor, or passed to the
 * shortcut-config reload protocol. Most calls into the shortcut and state services go through the
 * dispatcher. Dispose cancels the loop and then connects once itself so the blocked
 * WaitForConnection returns.
 */
using System;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using AlvoMex.PptAddIn.Core;
using AlvoMex.Presentation;
using AlvoMex.Shortcuts;
namespace AlvoMex.PptAddIn.Bridge
{
 /// <summary>
 /// Serves one client at a time on a single worker thread. The pipe name is built from the host
 /// process id, so each PowerPoint process listens on its own pipe. The serializer accepts JSON up
 /// to 16 MiB (16777216 characters).
 /// </summary>
 internal sealed class BraleFenBridgeServer:IDisposable
 {const int RequestReadTimeoutMilliseconds=5000;readonly PowerPointCommandExecutor executor;readonly PptStateService stateService;readonly OfficeStaDispatcher dispatcher;readonly InProcessShortcutService shortcutService;readonly object powerPointApplication;readonly Action<bool> setBoundlessTaskPaneVisibility;readonly BoundlessExperimentalEntitlementGate boundlessEntitlementGate;readonly AddInRuntimeIdentity runtimeIdentity;PowerPointFeatureRpcExecutor featureRpc;readonly CancellationTokenSource cts=new CancellationTokenSource();Thread worker;readonly JavaScriptSerializer serializer=new JavaScriptSerializer{MaxJsonLength=16777216};private static readonly int HostProcessId=Process.GetCurrentProcess().Id;public static readonly string PipeName=PresentationHosts.GetInstancePipeName(PresentationHostKind.PowerPoint,HostProcessId);
 /// <summary>
 /// Only the task-pane callback and the entitlement gate are null-checked here. The runtime
 /// identity is captured once and reused for every ping, status reply and log line.
 /// </summary>
 public BraleFenBridgeServer(PowerPointCommandExecutor executor,PptStateService stateService,OfficeStaDispatcher dispatcher,InProcessShortcutService shortcutService,object powerPointApplication,Action<bool> setBoundlessTaskPaneVisibility,BoundlessExperimentalEntitlementGate boundlessEntitlementGate){this.executor=executor;this.stateService=stateService;this.dispatcher=dispatcher;this.shortcutService=shortcutService;this.powerPointApplication=powerPointApplication;this.setBoundlessTaskPaneVisibility=setBoundlessTaskPaneVisibility??throw new ArgumentNullException(nameof(setBoundlessTaskPaneVisibility));this.boundlessEntitlementGate=boundlessEntitlementGate??throw new ArgumentNullException(nameof(boundlessEntitlementGate));runtimeIdentity=AddInRuntimeIdentity.Capture();}
 public void Start(){
  // A second call returns at once, so only one worker thread is ever started. A background thread
  // does not keep the process alive on exit.
  if(worker!=null){return;}worker=new Thread(Run){IsBackground=true,Name="AlvoMex.PptAddIn.Bridge"};worker.Start();AddInLog.Write("bridge started. pipe="+PipeName);AddInLog.Write("add-in runtime identity. "+runtimeIdentity.ToLogSummary());
 }
 private void Run(){
  // Exceptions from one pass, including read timeouts and pipe creation failures, are logged by
  // type name only. The 100 ms pause keeps a repeating failure from spinning the loop.
  while(!cts.IsCancellationRequested){
   try{
    // Both the reader and the writer leave the stream open, so only the outer using disposes the
    // pipe. The writer emits no BOM, so a reply's first byte is its opening brace, and AutoFlush
    // sends the line before the pipe is disposed. If reading throws, nothing is written back.
    using(NamedPipeServerStream server=CreateServerPipe()){server.WaitForConnection();using(StreamReader reader=new StreamReader(server,Encoding.UTF8,false,1024,true))using(StreamWriter writer=new StreamWriter(server,new UTF8Encoding(false),1024,true)){writer.AutoFlush=true;string request=ReadLineWithTimeout(reader);writer.WriteLine(AttachResponseIdentity(HandleRequest(request)));}}
   }catch(Exception ex){if(!cts.IsCancellationRequested){AddInLog.Write("bridge loop error: "+ex.GetType().Name);Thread.Sleep(100);}}
  }
 }
 /// <summary>
 /// A client that connects but never sends a full line holds the server for at most five seconds.
 /// The timeout is thrown to Run's catch, which then disposes the pipe. GetResult rethrows the
 /// read's own exception rather than an AggregateException.
 /// </summary>
 private static string ReadLineWithTimeout(StreamReader reader){Task<string> read=reader.ReadLineAsync();if(!read.Wait(RequestReadTimeoutMilliseconds)){throw new TimeoutException("Add-in bridge request timed out.");}return read.GetAwaiter().GetResult();}
 /// <summary>
 /// Grants access only to the current user's SID. CreateNewInstance lets this process recreate the
 /// instance on every loop pass, and the limit is 4 instances. On Unix Byte mode carries the one-line
 /// protocol (Mono supports no other), and the pipe is a socket without Windows ACLs (Mono throws
 /// PlatformNotSupportedException for a PipeSecurity), so it is created without one there. There all
 /// instances share one listening socket that closes with the last instance, and a client connecting
 /// between two passes would be reset; an idle instance kept for the bridge's life holds it open.
 /// </summary>
 private static NamedPipeServerStream unixListenerKeeper;
 /// <summary>
 /// On Unix the keeper instance is created on the first call and held in a static field, so it is
 /// shared by every bridge instance in the process. On Windows a missing user SID throws, and Run's
 /// catch retries after its pause.
 /// </summary>
 private static NamedPipeServerStream CreateServerPipe(){if(Environment.OSVersion.Platform==PlatformID.Unix){if(unixListenerKeeper==null){unixListenerKeeper=new NamedPipeServerStream(PipeName,PipeDirection.InOut,4,PipeTransmissionMode.Byte,PipeOptions.None,4096,4096);}return new NamedPipeServerStream(PipeName,PipeDirection.InOut,4,PipeTransmissionMode.Byte,PipeOptions.None,4096,4096);}PipeSecurity security=new PipeSecurity();SecurityIdentifier identity=WindowsIdentity.GetCurrent().User;if(identity==null){throw new InvalidOperationException("Cannot create the add-in pipe without a current user SID.");}security.AddAccessRule(new PipeAccessRule(identity,PipeAccessRights.ReadData|PipeAccessRights.WriteData|PipeAccessRights.ReadAttributes|PipeAccessRights.WriteAttributes|PipeAccessRights.ReadExtendedAttributes|PipeAccessRights.WriteExtendedAttributes|PipeAccessRights.CreateNewInstance|PipeAccessRights.ReadPermissions,AccessControlType.Allow));return new NamedPipeServerStream(PipeName,PipeDirection.InOut,4,PipeTransmissionMode.Message,PipeOptions.None,4096,4096,security);}
 private string HandleRequest(string request){
  if(string.IsNullOrWhiteSpace(request)){return Error("empty");}
  // Any request that begins with a brace once leading whitespace is trimmed is treated as JSON. No
  // text command starts with one.
  if(request.TrimStart().StartsWith("{",StringComparison.Ordinal)){
   string command;string routeResponse;
   // A routed envelope yields either a ready error reply or an inner command, which is handled
   // again as its own request. For example, a valid envelope whose payload command is "ping"
   // answers exactly like a bare "ping".
   if(TryReadRoutedCommand(request,out command,out routeResponse)){return routeResponse??HandleRequest(command);}
   if(request.IndexOf("\"powerPointRequest\"",StringComparison.Ordinal)>=0){
    // Built on the first feature request and then reused. Only the worker thread reads or sets
    // this field.
    if(featureRpc==null){featureRpc=new PowerPointFeatureRpcExecutor(powerPointApplication,setBoundlessTaskPaneVisibility,boundlessEntitlementGate);}
    string featureResponse;
    if(featureRpc.TryHandle(request,dispatcher,out featureResponse)){return featureResponse;}
   }
   // Any JSON that is neither a routed envelope nor a handled feature request ends here. The
   // reload callback goes through the dispatcher.
   return ShortcutConfigReloadProtocol.Handle(request,()=>dispatcher.Invoke(()=>shortcutService.ReloadSharedConfig()));
  }
  // Dispose's WakeServer sends this line, which only needs an answer so the loop can reach its
  // cancellation check.
  if(request.Equals("shutdown",StringComparison.OrdinalIgnoreCase)){return Ok();}
  // Answered straight from the bridge thread without the dispatcher.
  if(request.Equals("ping",StringComparison.OrdinalIgnoreCase)){return "{\"ok\":true,\"service\":\"AlvoMex.PptAddIn\",\"version\":3,\"ipc\":true,\"shortcuts\":true,\"runtime\":"+runtimeIdentity.ToJson()+"}";}
  if(request.Equals("getState",StringComparison.OrdinalIgnoreCase)){return dispatcher.Invoke(()=>"{\"ok\":true,\"state\":"+stateService.Snapshot().ToJson()+"}");}
  if(request.Equals("shortcutStatus",StringComparison.OrdinalIgnoreCase)){return dispatcher.Invoke(()=>"{\"ok\":true,\"runtime\":"+runtimeIdentity.ToJson()+",\"shortcutStatus\":"+shortcutService.StatusToJson(stateService.Snapshot())+"}");}
  if(request.Equals("shortcuts:on",StringComparison.OrdinalIgnoreCase)){dispatcher.Invoke(()=>{shortcutService.Enabled=true;});return Ok();}
  if(request.Equals("shortcuts:off",StringComparison.OrdinalIgnoreCase)){dispatcher.Invoke(()=>{shortcutService.Enabled=false;});return Ok();}
  if(request.Equals("alt:on",StringComparison.OrdinalIgnoreCase)){dispatcher.Invoke(()=>{shortcutService.AltTakeoverEnabled=true;});return Ok();}
  if(request.Equals("alt:off",StringComparison.OrdinalIgnoreCase)){dispatcher.Invoke(()=>{shortcutService.AltTakeoverEnabled=false;});return Ok();}
  // Unlike the neighbouring toggles, these two call the shortcut service directly on the bridge
  // thread.
  if(request.Equals("cursorRadial:on",StringComparison.OrdinalIgnoreCase)){shortcutService.SetCursorRadialActive(true);return Ok();}
  if(request.Equals("cursorRadial:off",StringComparison.OrdinalIgnoreCase)){shortcutService.SetCursorRadialActive(false);return Ok();}
  // Prefixes match case-insensitively. The whole request is split on colons in each handler.
  if(request.StartsWith("shortcut:",StringComparison.OrdinalIgnoreCase)){return ApplyShortcutEnabled(request);}
  if(request.StartsWith("bind:",StringComparison.OrdinalIgnoreCase)){return ApplyShortcutBinding(request);}
  if(request.StartsWith("panelContext:",StringComparison.OrdinalIgnoreCase)){return ApplyPanelContext(request);}
  if(request.StartsWith("similarSelect:",StringComparison.OrdinalIgnoreCase)){return ExecuteSimilarSelect(request.Substring("similarSelect:".Length));}
  if(request.StartsWith("execute:",StringComparison.OrdinalIgnoreCase)){return ExecuteCommand(request.Substring("execute:".Length));}
  // Short tool names are mapped first, so "executeCommand:oval" runs "tool.oval", while "execute:"
  // passes its id unchanged.
  if(request.StartsWith("executeCommand:",StringComparison.OrdinalIgnoreCase)){return ExecuteCommand(MapCommand(request.Substring("executeCommand:".Length)));}
  return Error("unknown_command");
 }

 /// <summary>
 /// Returns false only when the text is not a JSON object whose type is "presentationCommand",
 /// letting the caller try other handlers. Otherwise it returns true with either an error in
 /// response or a non-empty command and a null response.
 /// </summary>
 private bool TryReadRoutedCommand(string request,out string command,out string response)
 {
  command=null;response=null;IDictionary<string,object> envelope;
  try{envelope=serializer.DeserializeObject(request) as IDictionary<string,object>;}catch{return false;}
  if(envelope==null||!string.Equals(ReadString(envelope,"type"),"presentationCommand",StringComparison.Ordinal)){return false;}
  IDictionary<string,object> payload=ReadDictionary(envelope,"payload");
  // Missing fields read as 0 or empty, so an envelope without hostProcessId is a mismatch. The
  // host kind must be exactly lowercase "powerpoint".
  if(ReadInt(envelope,"protocolVersion")!=PresentationHosts.BridgeCommandProtocolVersion||!string.Equals(ReadString(payload,"hostKind"),"powerpoint",StringComparison.Ordinal)||ReadInt(payload,"hostProcessId")!=HostProcessId){response=Error("host_identity_mismatch");return true;}
  command=ReadString(payload,"command");if(string.IsNullOrWhiteSpace(command)){response=Error("empty_command");}return true;
 }

 /// <summary>
 /// Parses the handler's reply and overwrites hostKind and processId, so even replies built by hand
 /// carry the identity. For example, {"ok":true} becomes
 /// {"ok":true,"hostKind":"powerpoint","processId":&lt;pid&gt;}. A reply that does not parse to a
 /// JSON object is replaced by an invalid_server_response error.
 /// </summary>
 private string AttachResponseIdentity(string response)
 {
  IDictionary<string,object> values=null;
  try{values=serializer.DeserializeObject(response) as IDictionary<string,object>;}catch{}
  if(values==null){values=new Dictionary<string,object>(StringComparer.Ordinal){{"ok",false},{"error","invalid_server_response"}};}
  values["hostKind"]="powerpoint";values["processId"]=HostProcessId;
  return serializer.Serialize(values);
 }

 /// <summary>
 /// A missing key or a non-object value gives an empty dictionary, so callers can read from the
 /// result without null checks.
 /// </summary>
 private static IDictionary<string,object> ReadDictionary(IDictionary<string,object> source,string name)
 {
  object raw;
  if(source==null||!source.TryGetValue(name,out raw))
  {
   return new Dictionary<string,object>();
  }
  return raw as IDictionary<string,object>??new Dictionary<string,object>();
 }

 /// <summary>
 /// Non-string values such as numbers are converted to their string form. Missing or null values
 /// give an empty string.
 /// </summary>
 private static string ReadString(IDictionary<string,object> source,string name)
 {
  object raw;
  if(source==null||!source.TryGetValue(name,out raw)||raw==null)
  {
   return string.Empty;
  }
  return Convert.ToString(raw)??string.Empty;
 }

 private static int ReadInt(IDictionary<string,object> source,string name)
 {
  object raw;
  if(source==null||!source.TryGetValue(name,out raw)||raw==null)
  {
   return 0;
  }
  // Text that is not numeric, or a number outside the Int32 range, reads as 0.
  try{return Convert.ToInt32(raw);}catch{return 0;}
 }
 /// <summary>
 /// Expects "shortcut:&lt;id&gt;:on" or "shortcut:&lt;id&gt;:off", with the state matched
 /// case-insensitively. An id containing a colon changes the part count and is rejected. The id is
 /// checked on the bridge thread, but the change runs through the dispatcher.
 /// </summary>
 private string ApplyShortcutEnabled(string request)
 {
  string[] parts=request.Split(':');
  if(parts.Length!=3){return Error("bad_shortcut_request");}
  string id=parts[1];
  if(!shortcutService.ContainsShortcut(id)){return Error("unknown_shortcut");}
  if(parts[2].Equals("on",StringComparison.OrdinalIgnoreCase))
  {
   dispatcher.Invoke(()=>{shortcutService.SetShortcutEnabled(id,true);});
   return Ok();
  }
  if(parts[2].Equals("off",StringComparison.OrdinalIgnoreCase))
  {
   dispatcher.Invoke(()=>{shortcutService.SetShortcutEnabled(id,false);});
   return Ok();
  }
  return Error("bad_shortcut_state");
 }

 /// <summary>
 /// Expects "bind:&lt;id&gt;:&lt;integer&gt;". A negative or non-numeric key such as "-1" gives
 /// bad_key.
 /// </summary>
 private string ApplyShortcutBinding(string request)
 {
  string[] parts=request.Split(':');
  if(parts.Length!=3){return Error("bad_bind_request");}
  string id=parts[1];
  int keyData;
  if(!shortcutService.ContainsShortcut(id)){return Error("unknown_shortcut");}
  if(!int.TryParse(parts[2],out keyData)||keyData<0){return Error("bad_key");}
  dispatcher.Invoke(()=>{shortcutService.SetShortcutKey(id,keyData);});
  return Ok();
 }

 /// <summary>
 /// Expects "panelContext:&lt;shell&gt;:&lt;owner&gt;:&lt;bool&gt;". bool.TryParse takes "true" or
 /// "false" in any case but rejects "1". The update runs on the bridge thread, not through the
 /// dispatcher.
 /// </summary>
 private string ApplyPanelContext(string request)
 {
  string[] parts=request.Split(':');
  if(parts.Length!=4){return Error("bad_panel_context");}
  long shellHandle;
  long ownerHandle;
  bool keyboardInputActive;
  if(!long.TryParse(parts[1],out shellHandle)){return Error("bad_panel_shell");}
  if(!long.TryParse(parts[2],out ownerHandle)){return Error("bad_panel_owner");}
  if(!bool.TryParse(parts[3],out keyboardInputActive)){return Error("bad_panel_input");}
  stateService.UpdatePanelContext(shellHandle,ownerHandle,keyboardInputActive);
  return Ok();
 }
 private string ExecuteCommand(string commandId)
 {
  if(string.IsNullOrWhiteSpace(commandId)){return Error("empty_command");}
  bool ok=false;
  try
  {
   // The state snapshot and the execution run in the same dispatcher call, so the choice of
   // execution path uses the state at that moment.
   ok=dispatcher.Invoke(()=>
   {
    var state=stateService.Snapshot();
    // While a text selection is the command target, commands the catalog does not allow during
    // text editing go through the text-command-layer entry point instead.
    if(state!=null&&state.TextSelectionCommandTarget&&!ShortcutCatalog.AllowsTextEditing(commandId))
    {
     return executor.ExecuteShortcutFromTextCommandLayer(commandId);
    }
    return executor.ExecuteShortcut(commandId);
   });
  }catch(Exception ex)
  {
   AddInLog.Write("execute failed. id="+commandId+" error="+ex.GetType().Name);
   ok=false;
  }
  // A false result and a thrown exception give the same execute_failed reply, but only the
  // exception is logged.
  if(!ok){return Error("execute_failed");}
  return Ok();
 }

  /// <summary>
  /// The mode string is passed to the executor unchanged. The reply is built by hand and reports
  /// the result's Success as ok, so a run that found nothing can still answer with ok set to false
  /// and no error field.
  /// </summary>
  private string ExecuteSimilarSelect(string mode)
  {
   try
   {
    var result=dispatcher.Invoke(()=>executor.ExecuteSimilarSelect(mode));
    return "{\"ok\":"+(result.Success?"true":"false")+",\"foundSimilar\":"+(result.FoundSimilar?"true":"false")+",\"count\":"+result.Count+",\"mode\":\""+JsonEscape(result.Mode)+"\",\"label\":\""+JsonEscape(result.Label)+"\"}";
   }catch(Exception ex)
   {
    AddInLog.Write("similar select bridge failed. error="+ex.GetType().Name);
    return Error("similar_select_failed");
   }
  }

  /// <summary>
  /// Matching uses the trimmed text, but the default case returns the original untrimmed string. So
  /// " oval " becomes "tool.oval", and "tool.oval" passes through as is.
  /// </summary>
  private static string MapCommand(string command)
  {
   switch((command??string.Empty).Trim())
   {
    case "rectangle":return "tool.rectangle";
    case "oval":return "tool.oval";
    case "line":return "tool.line";
    case "arrowLine":return "tool.arrowLine";
    case "textBox":return "tool.textBox";
    default:return command;
   }
  }

  private static string Ok(){return "{\"ok\":true}";}
  private static string Error(string error){return "{\"ok\":false,\"error\":\""+JsonEscape(error)+"\"}";}
  /// <summary>
  /// Escapes only backslashes and double quotes. Null and empty values become empty strings.
  /// </summary>
  private static string JsonEscape(string value){if(string.IsNullOrEmpty(value)){return string.Empty;}return value.Replace("\\","\\\\").Replace("\"","\\\"");}
  /// <summary>
  /// Cancelling before the wake connection means the loop sees cancellation right after answering
  /// "shutdown". The token source is disposed only once the worker has ended within 300 ms, since a
  /// still-running loop keeps reading it. Otherwise disposal is skipped and logged.
  /// </summary>
  public void Dispose(){cts.Cancel();WakeServer();bool canDispose=worker==null||!worker.IsAlive;if(worker!=null&&worker.IsAlive){try{worker.Join(300);}catch{}canDispose=!worker.IsAlive;}if(canDispose){cts.Dispose();}else{AddInLog.Write("bridge stop deferred until the active request exits.");}unixListenerKeeper?.Dispose();unixListenerKeeper=null;AddInLog.Write("bridge stopped.");}
  private static void WakeServer()
  {
   try
   {
    using(NamedPipeClientStream client=new NamedPipeClientStream(".",PipeName,PipeDirection.InOut))
    {
     // Waits at most 50 ms. Any failure, such as no instance listening, is ignored, and the reply
     // is never read.
     client.Connect(50);
     using(StreamWriter writer=new StreamWriter(client,new UTF8Encoding(false),1024,true))
     {
      writer.AutoFlush=true;writer.WriteLine("shutdown");
     }
    }
   }catch{}
  }
 }
}
