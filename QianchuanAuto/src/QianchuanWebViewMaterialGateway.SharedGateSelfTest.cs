/*
 * Checks a shared session lease pool keyed by account: concurrent acquirers of one key must share
 * a single initialization, and cancelling one acquirer must not cancel the others' context. The
 * close callback must run once, only when the last member disposes. Disposing the pool must cancel
 * active contexts without closing them early and must reject later acquisitions. Any failed check
 * throws InvalidOperationException, and success returns a label string.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.UI;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
namespace QianchuanAuto{internal sealed partial class QianchuanWebViewMaterialGateway:IOneCutMaterialPreparationGateway,IOneCutPlatformMaterialGateway,IDisposable,
IOneCutPlatformMaterialCheckpointSource,IOneCutPlanTitleSourceConsumer,IOneCutQuickSessionGateway,IOneCutUploadReadinessGateway{
public async Task<string>SharedGateSelfTestAsync(){
var pool=new OneCutSharedSessionLeasePool<string,SharedLeaseTestContext>();
// Continuations run asynchronously so the SetResult call does not resume the pending
// initialization inline on this thread.
var ready=new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
int initialized=0,closed=0;
var cancellation=new CancellationTokenSource();
Func<CancellationToken,Task<SharedLeaseTestContext>>initialize=async token=>
{
Interlocked.Increment(ref initialized);
// Initialization stays parked here, so the first acquisition and the four waiters are all pending
// on one initialization when the first is cancelled.
await ready.Task.ConfigureAwait(false);
token.ThrowIfCancellationRequested();
return new SharedLeaseTestContext(token,()=>Interlocked.Increment(ref closed));
};
try{
var first=pool.AcquireAsync("same-account",initialize,2000,cancellation.Token);
var waiters=Enumerable.Range(0,4).Select(_=>pool.AcquireAsync("same-account",initialize,2000,CancellationToken.None)).ToArray();
cancellation.Cancel();
bool cancelled=false;
try{await first.ConfigureAwait(false);}catch(OperationCanceledException){cancelled=true;}
ready.SetResult(true);
var members=await Task.WhenAll(waiters).ConfigureAwait(false);
if(!cancelled||initialized!=1||members.Any(m=>m.Context.Cancellation.IsCancellationRequested))
throw new InvalidOperationException("首个任务取消不能使同账号其他成员的共享初始化失效。");
for(int i=0;i<members.Length-1;i++)members[i].Dispose();
if(closed!=0)throw new InvalidOperationException("尚有成员时不能释放共享账号 gate。");
members[members.Length-1].Dispose();
// This duplicate Dispose of the same member must leave closed at 1.
members[members.Length-1].Dispose();
if(closed!=1)throw new InvalidOperationException("最后一个成员必须且只能释放一次共享账号 gate。");
var final=await Task.WhenAll(Enumerable.Range(0,5).Select(_=>
pool.AcquireAsync("five-active",initialize,2000,CancellationToken.None)))
.ConfigureAwait(false);
// The count of 2 means one initialization for "same-account" plus one shared by all five
// "five-active" members.
if(final.Length!=5||initialized!=2)throw new InvalidOperationException("五个上传必须共享一轮账号会话初始化。");
pool.Dispose();
if(final.Any(m=>!m.Context.Cancellation.IsCancellationRequested)||closed!=1)
throw new InvalidOperationException("关闭租约池应取消活动会话，但不能提前释放活动成员的 gate。");
foreach(var member in final)member.Dispose();
if(closed!=2)throw new InvalidOperationException("关闭后最后一个成员应完成会话资源释放。");
bool rejected=false;
try{await pool.AcquireAsync("after-dispose",initialize,50,CancellationToken.None).ConfigureAwait(false);}
catch(ObjectDisposedException){rejected=true;}
if(!rejected)throw new InvalidOperationException("关闭后的租约池不能接受新成员。");
}finally{cancellation.Dispose();pool.Dispose();}
return "shared-five-members/single-initialization/member-cancellation-isolation/last-release-once/dispose-drains";
}}}
