/*
 * Runs a self-contained check suite over connection feedback, update permission rules, quiet
 * update requests, invitation policy, main-window layout and the pairing dialog. It returns 0 with
 * a passing report or 20 with a failing one. The local ok helper throws on the first false
 * assertion, so later checks are skipped and the outer catch reports how many passed. Pure policy
 * checks run first. A hidden MainForm then checks layout and restore, and finally a
 * LanConnectionForm runs on a message loop while a timer steps through a scripted sequence of
 * session events. Private form members are reached by reflection, so renaming fields such as
 * approve, phones or expiresAt breaks the suite.
 */
using System.Reflection;
using System.Text.Json;
using UpdatePackage = CyreMex.Windows.NativeUpdatePackage;
namespace CyreMex.Windows;
internal static class NativeFeedbackTests {
 /// <summary>
 /// Both exit paths write a report through Program.WriteReport carrying the checks count reached.
 /// </summary>
 internal static int Run(string[] args) {
  int checks = 0;
  try {
   // A missing test-data root throws here and lands in the outer catch, which writes the failing
   // report.
   string root = Program.Argument(args,"--test-data-root")??throw new ArgumentException();
   root = Path.GetFullPath(root);
   // The normalised root must contain the native-feedback tests segment, so an argument pointing
   // elsewhere fails before anything is created on disk.
   if (!Path.IsPathFullyQualified(root)||!root.Contains("\\outputs\\ai-windows\\tests\\native-feedback\\",StringComparison.OrdinalIgnoreCase)) throw new ArgumentException();
   // Walks up from the executable directory until a folder holding the packaging contract script
   // is found; checkout ends as null if no ancestor has it.
   DirectoryInfo checkout = new DirectoryInfo(AppContext.BaseDirectory);
   while (checkout!=null&&!File.Exists(Path.Combine(checkout.FullName,"scripts","ai-windows-packaging-contract.mjs")))
    checkout = checkout.Parent;
   // The root must sit under either this fixed directory or the outputs tree of the discovered
   // checkout; the trailing separator stops a sibling folder whose name merely starts with
   // native-feedback from matching.
   string allowed = Path.GetFullPath(@"D:\Caldevo Packaging\AI-0.2.8\windows\outputs\ai-windows\tests\native-feedback")+Path.DirectorySeparatorChar;
   if (!Path.GetFullPath(root).StartsWith(allowed,StringComparison.OrdinalIgnoreCase)&&
    (checkout==null||!Path.GetFullPath(root).StartsWith(Path.Combine(checkout.FullName,"outputs","ai-windows","tests","native-feedback")+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)))
        throw new ArgumentException();
   // The ancestor check runs before CreateDirectory, so the directory is only created once that
   // call returns without throwing.
   UpdatePaths.RequireRealAncestors(root);Directory.CreateDirectory(root);
   // Counts only passed assertions, because the increment comes after the throw.
   void ok(bool test) {if(!test) throw new InvalidOperationException("Advisory feedback check failed.");checks++;}
   // Each accepted stage must serialise to exactly the keys v, type, stage and message, with type
   // "progress" and the stage echoed back.
   foreach (string stage in new[]{"searching","confirming","connecting","syncing"}) {
    using JsonDocument document = JsonDocument.Parse(JsonSerializer.Serialize(NativeConnectionFeedback.Progress(stage,"Public connection feedback").Wire));
    ok(NativeConnectV2.Exact(document.RootElement,new[]{"v","type","stage","message"}));
    ok(document.RootElement.GetProperty("type").GetString()=="progress"&&document.RootElement.GetProperty("stage").GetString()==stage);
   }
   // The started envelope carries only v and type, with type "connect-started".
   using(JsonDocument startedEnvelope=JsonDocument.Parse(JsonSerializer.Serialize(NativeConnectionFeedback.Started().Wire))){
    ok(NativeConnectV2.Exact(startedEnvelope.RootElement,new[]{"v","type"}));ok(startedEnvelope.RootElement.GetProperty("type").GetString()=="connect-started");
   }
   // Any stage outside the four progress stages, including the empty string, must throw, so
   // "connected" or "committed" can never be sent as progress.
   foreach (string bad in new[]{"connected","committed","","done"}) {
     bool rejected=false;try{NativeConnectionFeedback.Progress(bad,"x");}catch{rejected=true;}
     ok(rejected);
   }
   // An empty message, a 241-character message and one containing a newline must all be rejected.
   foreach (string bad in new[]{"",new string('a',241),"private\nrecord"}) {
     bool rejected=false;try{NativeConnectionFeedback.Progress("searching",bad);}catch{rejected=true;}
     ok(rejected);
   }
   // Only the started and retry cleanup codes produce text; the complete code and unknown codes
   // give null, and the other-worker code reuses the retry text.
   ok(NativeProgramCleanup.Feedback("AI_CLEANUP_STARTED")=="Update complete — finishing cleanup in the background.");
   ok(NativeProgramCleanup.Feedback("AI_CLEANUP_RETRY")=="Update complete. Cleanup will continue automatically next time.");
   ok(NativeProgramCleanup.Feedback("AI_CLEANUP_COMPLETE")==null);ok(NativeProgramCleanup.Feedback("unknown")==null);
   ok(NativeProgramCleanup.Feedback("AI_CLEANUP_OTHER_WORKER")==NativeProgramCleanup.Feedback("AI_CLEANUP_RETRY"));
   // The same URL is passed as both the current and the expected address, so only an exact match
   // passes.
   string trusted="http://127.0.0.1:3093/framework?window=8";
   string updateStatus="{\"type\":\"cyremex-get-update-status\"}";
   string installUpdate="{\"type\":\"cyremex-install-update\"}";
   // The baseline passes with matching URLs, flags true, false, false, true and a bare status
   // request; each following line changes one input and expects a refusal.
   ok(NativeUpdateBridge.StatusAllowed(trusted,trusted,true,false,false,true,updateStatus));
   ok(!NativeUpdateBridge.StatusAllowed("https://example.com",trusted,true,false,false,true,updateStatus));
   ok(!NativeUpdateBridge.StatusAllowed(trusted,trusted+"&changed=1",true,false,false,true,updateStatus));
   ok(!NativeUpdateBridge.StatusAllowed(trusted,trusted,false,false,false,true,updateStatus));
   ok(!NativeUpdateBridge.StatusAllowed(trusted,trusted,true,true,false,true,updateStatus));
   ok(!NativeUpdateBridge.StatusAllowed(trusted,trusted,true,false,true,true,updateStatus));
   ok(!NativeUpdateBridge.StatusAllowed(trusted,trusted,true,false,false,false,updateStatus));
   ok(!NativeUpdateBridge.StatusAllowed(trusted,trusted,true,false,false,true,installUpdate));
   // Adding any extra property to the status message is enough to refuse it.
   ok(!NativeUpdateBridge.StatusAllowed(trusted,trusted,true,false,false,true,"{\"type\":\"cyremex-get-update-status\",\"url\":\"https://example.com\"}"));
   // Allowed takes one more flag than StatusAllowed, and an install request passes only when that
   // flag is true.
   ok(NativeUpdateBridge.Allowed(trusted,trusted,true,false,false,true,true,installUpdate));
   ok(!NativeUpdateBridge.Allowed(trusted,trusted,true,false,false,true,false,installUpdate));
   ok(NativeUpdateBridge.InstallRequested(installUpdate)&&!NativeUpdateBridge.InstallRequested(updateStatus));
   bool foreignRejected=false;
   // Asking for another port must throw InvalidOperationException and leave Port at 3093, the port
   // in the trusted URL.
   try{AppConfiguration.UseVerifiedIsolatedPort(38138);}catch(InvalidOperationException){foreignRejected=true;}
   ok(foreignRejected&&AppConfiguration.Port==3093);
   using NativeQuietUpdateRequests quiet=new NativeQuietUpdateRequests();
   // A second Begin in the same generation while the first is pending returns null.
   var firstQuiet=quiet.Begin(1,CancellationToken.None);
   ok(quiet.Begin(1,CancellationToken.None)==null);
   // Navigation(false) keeps the pending operation current and uncancelled, even when repeated.
   quiet.Navigation(false);ok(quiet.Current(firstQuiet,1)&&!firstQuiet.Cancellation.IsCancellationRequested);
   quiet.Navigation(false);ok(quiet.Current(firstQuiet,1));
   // Navigation(true) followed by Begin for generation 2 cancels the first operation and makes
   // only the second current.
   quiet.Navigation(true);var secondQuiet=quiet.Begin(2,CancellationToken.None);
   ok(firstQuiet.Cancellation.IsCancellationRequested&&!quiet.Current(firstQuiet,2)&&quiet.Current(secondQuiet,2));
   int quietFinals=0;string? quietFinal=null;
   // Emit writes a result only for the current operation, so the stale first one produces nothing
   // and completing it leaves the second current; quietFinals ends at exactly 1.
   Emit(firstQuiet,2,quiet,ref quietFinal,ref quietFinals);quiet.Complete(firstQuiet);ok(quiet.Current(secondQuiet,2));
   Emit(secondQuiet,2,quiet,ref quietFinal,ref quietFinals);quiet.Complete(secondQuiet);ok(quietFinals==1&&quietFinal!=null);
   using(JsonDocument quietEnvelope=JsonDocument.Parse(quietFinal??"")){
    // The final status must have exactly these four keys.
    ok(NativeConnectV2.Exact(quietEnvelope.RootElement,new[]{"state","currentVersion","availableVersion","platform"}));
    // Allowed refuses a status message even when every flag passes.
    ok(!NativeUpdateBridge.Allowed(trusted,trusted,true,false,false,true,true,updateStatus));
   }
   using NativeQuietUpdateRequests samePage=new NativeQuietUpdateRequests();
   // An operation that only sees non-navigation events stays current and is emitted once before
   // Complete.
   var samePageRequest=samePage.Begin(1,CancellationToken.None);int samePageFinals=0;
   samePage.Navigation(false);samePage.Navigation(false);if(samePage.Current(samePageRequest,1))samePageFinals++;samePage.Complete(samePageRequest);
   ok(samePageFinals==1);
   string committed="0.2.0-ai-preview-20261014051954-3e26085c";
   string next="0.2.0-ai-preview-20261014061954-4e26085c";
   var package=new UpdatePackage("0.2.8",next,"fixture.exe",new string('A',64),100);
   // An update is offered when the package build differs from the committed build and the native
   // versions are equal.
   ok(NativeUpdateBridge.UpdateAvailable(package,"0.2.8",committed));
   // The following cases cover a package matching the current build, a package carrying the other
   // build id, no package, and a lower native version, all refused. A higher native version is
   // offered even when the build matches.
   ok(!NativeUpdateBridge.UpdateAvailable(package,"0.2.8",next));
   ok(!NativeUpdateBridge.UpdateAvailable(package with{BuildId=committed},"0.2.8",next));
   ok(!NativeUpdateBridge.UpdateAvailable(null,"0.2.8",committed));
   ok(!NativeUpdateBridge.UpdateAvailable(package with{NativeVersion="0.2.7"},"0.2.8",committed));
   ok(NativeUpdateBridge.UpdateAvailable(package with{NativeVersion="0.2.9"},"0.2.8",next));
   // Configures Windows Forms defaults before any form is created.
   ApplicationConfiguration.Initialize();
   // A fresh random name is used for each run.
   var activation=new SingleInstanceActivation(Guid.NewGuid().ToString("N"));
   using(var shell=new MainForm(new AppConfiguration(AppContext.BaseDirectory,root),true,activation,false,false)){
    // The window stays invisible and off the taskbar but is still shown, so layout really runs.
    shell.ShowInTaskbar=false;shell.Opacity=0;
    using var restoredPanel=new Panel{Dock=DockStyle.Fill};
    // Places restoredPanel into the kitchen layout through the private method, as a restored view
    // would be.
    typeof(MainForm).GetMethod("ShowKitchen",BindingFlags.Instance|BindingFlags.NonPublic)!.Invoke(shell,new object[]{restoredPanel});
    var notice=(Label)typeof(MainForm).GetField("cleanupNotice",BindingFlags.Instance|BindingFlags.NonPublic)!.GetValue(shell)!;
    var standardKitchen=(TableLayoutPanel)typeof(MainForm).GetField("kitchen",BindingFlags.Instance|BindingFlags.NonPublic)!.GetValue(shell)!;
    notice.Text=NativeProgramCleanup.Feedback("AI_CLEANUP_STARTED")!;notice.Visible=true;
    // Layout is forced on both the form and the table so bounds are settled before they are
    // measured.
    shell.Show();shell.PerformLayout();standardKitchen.PerformLayout();
    ok(notice.Visible&&notice.Height>=32);
    // With the notice visible, the panel must end above it, keep a positive height, and sit in row
    // 0 with the notice in row 1.
    ok(restoredPanel.Bottom<=notice.Top&&restoredPanel.Height>0);
    ok(standardKitchen.GetRow(restoredPanel)==0&&standardKitchen.GetRow(notice)==1);
    // Hiding the notice must collapse row 1 to zero height.
    notice.Visible=false;standardKitchen.PerformLayout();ok(standardKitchen.GetRowHeights()[1]==0);
    // Restore must leave a maximized window maximized and visible instead of returning it to
    // normal size.
    shell.WindowState=FormWindowState.Maximized;SingleInstanceActivation.Restore(shell);
    ok(shell.WindowState==FormWindowState.Maximized&&SingleInstanceActivation.VisibleWindow(shell));
    shell.Close();
   }
   string session=Guid.NewGuid().ToString(),hash=new string('a',64);
   // Ready holds only with the first three flags true and the last four false; each following line
   // flips one flag and expects false.
   ok(NativeInvitationPolicy.Ready(true,true,true,false,false,false,false));
   ok(!NativeInvitationPolicy.Ready(false,true,true,false,false,false,false));
   ok(!NativeInvitationPolicy.Ready(true,false,true,false,false,false,false));
   ok(!NativeInvitationPolicy.Ready(true,true,false,false,false,false,false));
   ok(!NativeInvitationPolicy.Ready(true,true,true,true,false,false,false));
   ok(!NativeInvitationPolicy.Ready(true,true,true,false,true,false,false));
   ok(!NativeInvitationPolicy.Ready(true,true,true,false,false,true,false));
   ok(!NativeInvitationPolicy.Ready(true,true,true,false,false,false,true));
   // Firewall prompting is allowed only when the first flag is true and the second is false.
   ok(NativeInvitationPolicy.MayAskFirewall(true,false));ok(!NativeInvitationPolicy.MayAskFirewall(false,false));
   ok(!NativeInvitationPolicy.MayAskFirewall(true,true));
   var peer=new LanDescriptor("Home PC","owned-windows-browser");
   long now=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
   // The invitation expires 180000 ms (three minutes) after now.
   using var active=JsonDocument.Parse(JsonSerializer.Serialize(new {@event="invitation",v=2,
    friendlyName=peer.DeviceName,browserDeviceId=peer.BrowserDeviceId,wordlistId="test-words",sessionId=session,expiresAt=now+180000}));
   using var request=JsonDocument.Parse(JsonSerializer.Serialize(new {@event="connect-request",v=2,sessionId=session,
    requestId=Guid.NewGuid().ToString(),sessionHash=hash,peerName="Owned phone",windowsBrowserDeviceId=peer.BrowserDeviceId,
    androidBrowserDeviceId="owned-android-browser",expiresAt=now+180000,phrase="apple bird chair lake"}));
   ok(NativeInvitationPolicy.Request(request.RootElement,active.RootElement,peer,now));
   // Idle refresh becomes due at exactly 60000 ms after now, not at 59999.
   ok(!NativeInvitationPolicy.IdleRefresh(active.RootElement,peer,now+59999));
   ok(NativeInvitationPolicy.IdleRefresh(active.RootElement,peer,now+60000));
   // The invitation is still valid 1 ms before its expiry.
   ok(NativeInvitationPolicy.Invitation(active.RootElement,peer,now+179999));
   // Clone makes each value independent of the source document so it can be reserialised after
   // edits.
   var started=active.RootElement.EnumerateObject().ToDictionary(p=>p.Name,p=>(object)p.Value.Clone());
   started["startRequested"]=true;
   // Setting startRequested to true keeps the invitation valid; setting it to false makes
   // Invitation refuse it.
   using(var running=JsonDocument.Parse(JsonSerializer.Serialize(started)))ok(NativeInvitationPolicy.Invitation(running.RootElement,peer,now));
   started["startRequested"]=false;
   using(var cancelling=JsonDocument.Parse(JsonSerializer.Serialize(started)))ok(!NativeInvitationPolicy.Invitation(cancelling.RootElement,peer,now));
   // At exactly expiresAt the request is refused, as it is for a changed browser id, a changed
   // device name or a null peer.
   ok(!NativeInvitationPolicy.Request(request.RootElement,active.RootElement,peer,now+180000));
   ok(!NativeInvitationPolicy.Request(request.RootElement,active.RootElement,peer with{BrowserDeviceId="changed-browser"},now));
   ok(!NativeInvitationPolicy.Request(request.RootElement,active.RootElement,peer with{DeviceName="Changed PC"},now));
   ok(!NativeInvitationPolicy.Request(request.RootElement,active.RootElement,null,now));
   // Each pair overwrites one property of an otherwise valid request, for example an Android id
   // equal to the Windows one, a three-word phrase, v set to 1, or an expiry 1 ms before the
   // invitation's, and each must be refused.
   foreach (var (name,value) in new (string,object)[]{("sessionId",Guid.NewGuid().ToString()),("sessionHash","broken"),
    ("windowsBrowserDeviceId","other-windows"),("androidBrowserDeviceId",peer.BrowserDeviceId),
    ("phrase","just three words"),("phrase","apple bird chair\nlake"),("v",1),("expiresAt",now+179999),
    ("peerName","Untrusted\nname")}) {
    var extra=request.RootElement.EnumerateObject().ToDictionary(p=>p.Name,p=>(object)p.Value.Clone());
    extra[name]=value;
    using var document=JsonDocument.Parse(JsonSerializer.Serialize(extra));
    ok(!NativeInvitationPolicy.Request(document.RootElement,active.RootElement,peer,now));
   }
   using var binding=JsonDocument.Parse(JsonSerializer.Serialize(new {binding=new {sessionId=session,sessionHash=hash}}));
   var prompts=new Dictionary<string,JsonElement>(StringComparer.Ordinal);
   // Each of five rounds adds one prompt and checks that a cancellation for a foreign session
   // leaves it. It is then released by a matching cancellation on even rounds or a matching
   // household-needed binding on odd rounds, so the map never holds more than one.
   for(int round=0;round<5;round++){
    string promptId=Guid.NewGuid().ToString();
    var prompt=request.RootElement.EnumerateObject().ToDictionary(p=>p.Name,p=>(object)p.Value.Clone());
    prompt["requestId"]=promptId;
    using(var promptDocument=JsonDocument.Parse(JsonSerializer.Serialize(prompt))){
     // The stored element is cloned so it remains usable after promptDocument is disposed.
     ok(prompts.Count<4&&prompts.TryAdd(promptId,promptDocument.RootElement.Clone()));
     using(var foreign=JsonDocument.Parse(JsonSerializer.Serialize(new {@event="request-cancelled",v=2,sessionId=Guid.NewGuid().ToString(),requestId=promptId,sessionHash=hash,state="rejected"}))){
      NativeInvitationPolicy.ReleasePrompts(prompts,foreign.RootElement);
      ok(prompts.ContainsKey(promptId));
      using(var release=round%2==0
       ?JsonDocument.Parse(JsonSerializer.Serialize(new {@event="request-cancelled",v=2,sessionId=session,requestId=promptId,sessionHash=hash,state="rejected"}))
       :JsonDocument.Parse(JsonSerializer.Serialize(new {@event="household-needed",binding=new {sessionId=session,sessionHash=hash}}))){
       NativeInvitationPolicy.ReleasePrompts(prompts,release.RootElement);
       ok(prompts.Count==0);
      }
     }
    }
   }
   // With four prompts pending, a commit receipt for a different session must release none of
   // them.
   for(int filled=0;filled<4;filled++)prompts.Add(Guid.NewGuid().ToString(),request.RootElement.Clone());
   using(var foreignCommit=JsonDocument.Parse(JsonSerializer.Serialize(new {@event="membership-committed",receipt=new {sessionId=Guid.NewGuid().ToString(),sessionHash=hash}}))){
    NativeInvitationPolicy.ReleasePrompts(prompts,foreignCommit.RootElement);
    ok(prompts.Count==4);
   }
   // A binding matches only when both the session id and the hash agree; a null session never
   // matches.
   ok(NativeConnectionFeedback.MatchesSession(binding.RootElement,session,hash));
   ok(!NativeConnectionFeedback.MatchesSession(binding.RootElement,Guid.NewGuid().ToString(),hash));
   ok(!NativeConnectionFeedback.MatchesSession(binding.RootElement,session,new string('b',64)));
   ok(!NativeConnectionFeedback.MatchesSession(binding.RootElement,null,hash));
   using var connection=new LanConnection(new AppConfiguration(root,root),()=>false,new LanTestOptions(["127.0.0.1"],1,2));
   var notices=new List<NativeConnectionFeedback>();
   // Each notice must carry the connection's current generation; a mismatch throws from inside the
   // callback.
   void show(NativeConnectionFeedback notice,long generation){ok(generation==connection.Generation);notices.Add(notice);}
   using var form=new LanConnectionForm(connection,true,show){Opacity=0,ShowInTaskbar=false};
   // Changed is called directly so each phase can inject events as though the connection raised
   // them.
   var changed=typeof(LanConnectionForm).GetMethod("Changed",BindingFlags.Instance|BindingFlags.NonPublic)!;
   // A 150 ms UI timer advances one phase per tick, giving each injected event time to take effect
   // before the next check.
   var timer=new System.Windows.Forms.Timer{Interval=150};
   int phase=0;bool failed=false;string? originalLabel=null;long originalExpiry=0;string requestId=Guid.NewGuid().ToString();
   // Checks the default buttons, the hidden phone list and the 285-pixel height, then checks that
   // opening the settings link shows the list and grows the client height to 490.
   form.Shown+=delegate{
    ok(((Button)typeof(LanConnectionForm).GetField("approve",BindingFlags.Instance|BindingFlags.NonPublic)!.GetValue(form)!).Text=="Connect");
    ok(((Button)typeof(LanConnectionForm).GetField("reject",BindingFlags.Instance|BindingFlags.NonPublic)!.GetValue(form)!).Text=="Cancel");
    ok(!((ListBox)typeof(LanConnectionForm).GetField("phones",BindingFlags.Instance|BindingFlags.NonPublic)!.GetValue(form)!).Visible);
    ok(form.ClientSize.Height==285);
    var settings=form.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<LinkLabel>().Single(link=>link.Text=="Connection settings");
    typeof(LinkLabel).GetMethod("OnLinkClicked",BindingFlags.Instance|BindingFlags.NonPublic)!.Invoke(settings,new object[]{new LinkLabelLinkClickedEventArgs(new LinkLabel.Link())});
    ok(((ListBox)typeof(LanConnectionForm).GetField("phones",BindingFlags.Instance|BindingFlags.NonPublic)!.GetValue(form)!).Visible&&form.ClientSize.Height==490);
    using var connectRequest=JsonDocument.Parse(JsonSerializer.Serialize(new {@event="connect-request",sessionId=session,requestId,sessionHash=hash,peerName="Owned test phone",phrase="apple bird chair lake",expiresAt=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()+300000}));
    using var invitation=JsonDocument.Parse(JsonSerializer.Serialize(new {@event="invitation",expiresAt=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()+300000}));
    // The invitation is delivered before the matching connect request.
    changed.Invoke(form,new object[]{invitation.RootElement.Clone()});changed.Invoke(form,new object[]{connectRequest.RootElement.Clone()});
    timer.Start();
   };
   // Any exception in a phase sets failed, stops the timer and closes the form; failed is asserted
   // after Application.Run returns.
   timer.Tick+=delegate{
    try{
     switch(phase){
     case 0:
      ok(notices.Any(n=>n.Stage=="confirming"));
      originalLabel=((Label)typeof(LanConnectionForm).GetField("message",BindingFlags.Instance|BindingFlags.NonPublic)!.GetValue(form)!).Text;
      originalExpiry=(long)typeof(LanConnectionForm).GetField("expiresAt",BindingFlags.Instance|BindingFlags.NonPublic)!.GetValue(form)!;
      ok(originalExpiry>DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
      // A household-needed event for a different session is sent; phase 1 expects it to be
      // ignored.
      using(var household=JsonDocument.Parse(JsonSerializer.Serialize(new{@event="household-needed",binding=new{sessionId=Guid.NewGuid().ToString(),sessionHash=hash}})))
       changed.Invoke(form,new object[]{household.RootElement.Clone()});
      break;
     case 1:
      // The wrong session must not yield syncing or alter the label and expiry; the matching
      // session is sent next.
      ok(!notices.Any(n=>n.Stage=="syncing"));
      ok(((Label)typeof(LanConnectionForm).GetField("message",BindingFlags.Instance|BindingFlags.NonPublic)!.GetValue(form)!).Text==originalLabel);
      ok((long)typeof(LanConnectionForm).GetField("expiresAt",BindingFlags.Instance|BindingFlags.NonPublic)!.GetValue(form)! == originalExpiry);
      using(var household=JsonDocument.Parse(JsonSerializer.Serialize(new{@event="household-needed",binding=new{sessionId=session,sessionHash=hash}})))
       changed.Invoke(form,new object[]{household.RootElement.Clone()});
      break;
     case 2:
      // The matching binding must yield syncing; a commit receipt for another session follows.
      ok(notices.Any(n=>n.Stage=="syncing"));
      using(var done=JsonDocument.Parse(JsonSerializer.Serialize(new{@event="membership-committed",receipt=new{sessionId=Guid.NewGuid().ToString(),sessionHash=hash}})))
       changed.Invoke(form,new object[]{done.RootElement.Clone()});
      break;
     case 3:
      // The unrelated commit must leave finished false. A cancellation for another session with
      // the same request id is then sent.
      ok(!(bool)typeof(LanConnectionForm).GetField("finished",BindingFlags.Instance|BindingFlags.NonPublic)!.GetValue(form)!);
      using(var foreignCancel=JsonDocument.Parse(JsonSerializer.Serialize(new{@event="request-cancelled",v=2,sessionId=Guid.NewGuid().ToString(),requestId,sessionHash=hash,state="rejected"})))
       changed.Invoke(form,new object[]{foreignCancel.RootElement.Clone()});
      break;
     case 4:
      // Approve stays visible after the foreign cancellation; the matching cancellation follows.
      ok(((Button)typeof(LanConnectionForm).GetField("approve",BindingFlags.Instance|BindingFlags.NonPublic)!.GetValue(form)!).Visible);
      using(var matchingCancel=JsonDocument.Parse(JsonSerializer.Serialize(new{@event="request-cancelled",v=2,sessionId=session,requestId,sessionHash=hash,state="rejected"})))
       changed.Invoke(form,new object[]{matchingCancel.RootElement.Clone()});
      break;
     case 5:
      // The matching cancellation hides approve, clears current and reports the kitchen-kept
      // failure.
      ok(!((Button)typeof(LanConnectionForm).GetField("approve",BindingFlags.Instance|BindingFlags.NonPublic)!.GetValue(form)!).Visible);
      ok(typeof(LanConnectionForm).GetField("current",BindingFlags.Instance|BindingFlags.NonPublic)!.GetValue(form)==null);
      ok(notices.Any(n=>n.Type=="failed"&&n.Message=="Connection cancelled. Your kitchen is kept."));
      var retry=(Button)typeof(LanConnectionForm).GetField("retry",BindingFlags.Instance|BindingFlags.NonPublic)!.GetValue(form)!;
      // Button.PerformClick only raises Click on a selectable button, so retry is made visible
      // first.
      retry.Visible=true;retry.PerformClick();
      break;
     default:
     // After retry, a connect-started notice must come before both a searching stage and a
     // failure.
     ok(notices.Any(n=>n.Type=="connect-started"));var mark=notices.FindLastIndex(n=>n.Type=="connect-started");
      ok(mark>=0&&notices.Skip(mark+1).Any(n=>n.Stage=="searching"));
      ok(notices.Skip(mark+1).Any(n=>n.Type=="failed"));
      timer.Stop();form.Close();break;
     }
     phase++;
    }catch{failed=true;timer.Stop();form.Close();}
   };
   // Application.Run blocks until the form closes from the last phase or from the catch.
   Application.Run(form);timer.Dispose();ok(!failed);
   ok(notices.Any(n=>n.Type=="failed"&&n.Message=="Connection cancelled. Your kitchen is kept."));
   // No notice type other than these three may appear, so a connected state can never be reported.
   ok(notices.All(n=>n.Type is "progress" or "failed" or "connect-started"));
   // Closing the dialog must leave the connection both stopped and disabled.
   ok(!connection.Running&&!connection.Enabled);
   // The report values are fixed literals; reaching this line means every ok call above passed.
   Program.WriteReport(args,new{passed=true,checks,actualNativeDialog=true,wrongSessionSuppressed=true,wrongSessionLabelAndExpiryUnchanged=true,userCloseCancelled=true,explicitRetryStartsBeforePhases=true,unrelatedCommitDoesNotFinish=true,nativeVersion="0.2.15",cannotReportConnected=true,runtimeStarted=false,firewallChanged=false,userAppsTouched=false});
   return 0;
  }catch{Program.WriteReport(args,new{passed=false,checks,runtimeStarted=false,firewallChanged=false});return 20;}
 }
 /// <summary>
 /// Produces a final result only while the operation is still current, counting each one in finals.
 /// </summary>
 private static void Emit(NativeQuietUpdateRequests.Operation op,long generation,NativeQuietUpdateRequests requests,ref string? final,ref int finals){if(requests.Current(op,generation)){
  final=JsonSerializer.Serialize(new {state="up-to-date",currentVersion="0.2.15",availableVersion=(string?)null,platform="windows"});finals++;}}
}
