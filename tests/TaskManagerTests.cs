/*
 * Drives the TaskManager through the plug-in the way the host loads it. Each test builds a PlugIn,
 * loads parameters, the type system and the items, and then finds the service item. Tests hand
 * TestTask instances to the shared TaskManager.Instance and poll the Task item's Status string
 * with WaitFor. They invoke "Cancel", "Entry", "CancelAllTasks" and "Pause" through Item.Invoke,
 * which creates the handler registered for the item's type. The host's item and type registries
 * are static, so anything a test leaves behind is seen by the next one.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using TELVEVIO.InfoPlatform.Core;
using TELVEVIO.InfoPlatform.Core.Collections;
using TELVEVIO.InfoPlatform.Core.Plugin;
using TELVEVIO.InfoPlatform.Services.TaskManager;
using Xunit;

/// <summary>
/// Each job through the plug-in as the host loads it; the host stand-in and the TaskManager are
/// shared, so these tests run one at a time.
/// </summary>
[Collection( "Host" )]
public class TaskManagerTests : IDisposable
{
   /// <summary>
   /// xUnit builds a fresh class instance for each test, so every test gets its own PlugIn and its
   /// own load.
   /// </summary>
   private readonly PlugIn plugIn = new PlugIn();
   private readonly IItem service;

   /// <summary>
   /// Loads in the host's order: parameters, then the type system, then the items, so the service
   /// item exists under System.Services before it is looked up.
   /// </summary>
   public TaskManagerTests()
   {
      plugIn.LoadParameters( new NamedValueBag() );
      plugIn.OnLoadTypeSystem();
      plugIn.OnLoadItems();
      service = Item.GetInstance( "System.Services.TaskManager" );
   }

   /// <summary>
   /// xUnit calls this after every test, including after UnloadDisposesEveryTask, which has already
   /// disposed the plug-in once, so a second Dispose must be harmless.
   /// </summary>
   public void Dispose()
   {
      plugIn.Dispose();
   }

   [Fact]
   public void LoadTypeSystemCreatesEnumsTypesAndHandlersOnce()
   {
      // GetPackageFqn("TaskManager") gives "Packages.TaskManager", so the key is
      // "Packages.TaskManager.EnumTypes.TaskManager.Status", the same key EnumType.Create stores
      // under.
      var statusFqn = Namespace.FQN.AppendNameParts( ItemType.GetPackageFqn( "TaskManager" ), "EnumTypes", "TaskManager.Status" );
      var taskType = ItemType.Get( "TaskManager.Task", "TaskManager" );
      var statusType = EnumType.Get( statusFqn );
      Assert.Equal( Enum.GetNames<Status>(), statusType.EnumValues );
      var item = taskType.CreateItem( null, "Probe" );
      Assert.Equal( 0, item[ "Progress" ] );
      Assert.Equal( "Pending", item[ "Status" ] );
      Assert.Equal( typeof( TaskOperations ), PluginGlobals.Provider.RequestHandlerRegistry.HandlerTypes[ taskType.Fqn ] );

      // A later start finds the package item and the types that the host kept.
      WellKnownItemTypes.Object.CreateItem( null, ItemType.GetPackageFqn( "TaskManager" ) );
      // Clearing the cached types makes the next OnLoadTypeSystem behave like a fresh start, while
      // the host's static registries still hold the types.
      PackageCreator.TaskItemType = PackageCreator.PlugInItemType = null;
      PackageCreator.EnumStatusType = PackageCreator.EnumIconType = PackageCreator.EnumButtonsType = null;
      plugIn.OnLoadTypeSystem();
      // Probe never went through AddTask, so Cancel finds no task, yet the handler still answers
      // with a result.
      Assert.NotNull( item.Invoke( "Cancel", new NamedValueBag() ) );
      item.Delete();

      // A second load must reuse what is registered: ItemType.Create and EnumType.Create store new
      // instances, so either Same check fails if the type or enum is created again.
      plugIn.OnLoadTypeSystem();
      Assert.Same( taskType, ItemType.Get( "TaskManager.Task", "TaskManager" ) );
      Assert.Same( statusType, EnumType.Get( statusFqn ) );
   }

   [Fact]
   public void LoadItemsCreatesTheServiceItemOnce()
   {
      plugIn.OnLoadItems();
      // 20 is the default MaxSimTask, which RunTaskStartsNoMoreThanMaxSimTask puts back.
      Assert.Equal( 20, service[ "MaxSimTask" ] );
      Assert.Same( service, Assert.Single( Property.GetProperty( "System.Services" ).Items ) );
   }

   [Fact]
   public void RunTaskCopiesProgressAndEndsSucceedOrFailed()
   {
      var task = new TestTask();
      var item = TaskManager.Instance.AddTask( task );
      WaitFor( item, Status.Running );
      Assert.Equal( "Test", item[ "ReferenceKey" ] );
      task.Report( 40, "Reading" );
      // The Changed handler stores Progress as a short, so a boxed int 40 would not be equal here.
      Assert.Equal( (short)40, item[ "Progress" ] );
      Assert.Equal( "Reading", item[ "ProgressInfo" ] );
      task.Finish.SetResult();
      WaitFor( item, Status.Succeed );

      var failing = new TestTask();
      var failingItem = TaskManager.Instance.AddTask( failing );
      // The fault comes out of the awaited Task.Run: Run copies its message into Message and ends
      // Failed.
      failing.Finish.SetException( new InvalidOperationException( "Disk full" ) );
      WaitFor( failingItem, Status.Failed );
      Assert.Equal( "Disk full", failingItem[ "Message" ] );
   }

   [Fact]
   public void RunTaskStartsNoMoreThanMaxSimTask()
   {
      service[ "MaxSimTask" ] = 1;
      try
      {
         var first = new TestTask();
         var canceled = new TestTask();
         var firstItem = TaskManager.Instance.AddTask( first );
         WaitFor( firstItem, Status.Running );
         // With one task running and a limit of 1, StartPending leaves both new tasks Pending.
         var canceledItem = TaskManager.Instance.AddTask( canceled );
         var secondItem = TaskManager.Instance.AddTask( new TestTask() );
         Assert.Equal( "Pending", secondItem[ "Status" ] );
         // A Pending task is removed from the queue and marked Canceled before CancelTask returns,
         // so no wait is needed.
         canceledItem.Invoke( "Cancel", new NamedValueBag() );
         Assert.Equal( "Canceled", canceledItem[ "Status" ] );

         // When first ends, Run lowers the running count and calls StartPending. That takes
         // secondItem, because the canceled task's FQN is no longer queued.
         first.Finish.SetResult();
         WaitFor( secondItem, Status.Running );
         Assert.False( canceled.Started );
      }
      finally
      {
         // Restoring the limit in finally keeps a failed assertion from throttling later tests.
         service[ "MaxSimTask" ] = 20;
      }
   }

   [Fact]
   public void AskAndAnswerReachesUserEntryOnlyWithAButtonName()
   {
      var task = new TestTask();
      var item = TaskManager.Instance.AddTask( task );
      WaitFor( item, Status.Running );
      // ResponseRequired fires on this thread, so the message fields and Waiting are already set
      // when Ask returns.
      task.Ask();
      Assert.Equal( "Waiting", item[ "Status" ] );
      Assert.Equal( "Go on?", item[ "Message" ] );
      Assert.Equal( "Question", item[ "MessageIcon" ] );
      Assert.Equal( "Yes,No", item[ "MessageButtons" ] );

      // Neither "" nor "Maybe" names a MessageButton, so Response returns false before touching
      // the status or calling UserEntry.
      Assert.False( (bool)Entry( item, "" ) );
      Assert.False( (bool)Entry( item, "Maybe" ) );
      Assert.Null( task.Entry );
      Assert.Equal( "Waiting", item[ "Status" ] );
      Assert.True( (bool)Entry( item, "Yes" ) );
      Assert.Equal( MessageButton.Yes, task.Entry );
      Assert.Equal( "Running", item[ "Status" ] );

      // A Task item created outside AddTask has no task. It is deleted afterwards so the registry
      // is left as it was found.
      var taskless = ItemType.Get( "TaskManager.Task", "TaskManager" ).CreateItem( null, "Taskless" );
      Assert.False( (bool)Entry( taskless, "Yes" ) );
      taskless.Delete();
   }

   [Fact]
   public void CancelEndsTheTaskCanceledAndOtherOperationsAnswerNull()
   {
      var item = TaskManager.Instance.AddTask( new TestTask() );
      WaitFor( item, Status.Running );
      Assert.Null( service.Invoke( "Cancel", new NamedValueBag() ) );
      Assert.Null( item.Invoke( "Pause", new NamedValueBag() ) );
      // Cancel makes WaitAsync throw. Run then sees IsCancellationRequested and sets Canceled, not
      // Failed.
      Assert.NotNull( item.Invoke( "Cancel", new NamedValueBag() ).Value );
      WaitFor( item, Status.Canceled );
   }

   [Fact]
   public void CancelAllTasksCancelsEveryTask()
   {
      var first = TaskManager.Instance.AddTask( new TestTask() );
      var second = TaskManager.Instance.AddTask( new TestTask() );
      WaitFor( second, Status.Running );
      Assert.NotNull( service.Invoke( "CancelAllTasks", new NamedValueBag() ).Value );
      WaitFor( first, Status.Canceled );
      WaitFor( second, Status.Canceled );
   }

   [Fact]
   public void DeleteCancelsAndDisposesTheTask()
   {
      var task = new TestTask();
      var item = TaskManager.Instance.AddTask( task );
      // The asserts run straight after Delete, so the cancel and the dispose must both happen
      // synchronously inside it.
      item.Delete();
      Assert.True( task.TokenSource.IsCancellationRequested );
      Assert.True( task.Disposed );
   }

   [Fact]
   public void UnloadDisposesEveryTask()
   {
      var task = new TestTask();
      WaitFor( TaskManager.Instance.AddTask( task ), Status.Running );
      plugIn.Dispose();
      Assert.True( task.TokenSource.IsCancellationRequested );
      Assert.True( task.Disposed );
   }

   /// <summary>
   /// Passes the answer as the "Entry" parameter and returns the result's Value, which callers cast
   /// to bool.
   /// </summary>
   private static object Entry( IItem item, string answer )
   {
      return item.Invoke( "Entry", new NamedValueBag { { "Entry", answer } } ).Value;
   }

   // Waits at most five seconds for the status.
   private static void WaitFor( IItem item, Status status )
   {
      // The item keeps its status as the enum name, so names are compared. After the polling
      // limit, the final assert reports the actual status.
      for( var i = 0; i < 1000 && (string)item[ "Status" ] != status.ToString(); i++ )
         Thread.Sleep( 5 );
      Assert.Equal( status.ToString(), item[ "Status" ] );
   }

   /// <summary>
   /// A task that runs until the test finishes it or it is canceled.
   /// </summary>
   private class TestTask : IAsyncTask
   {
      /// <summary>
      /// SetResult lets the run end Succeed; SetException makes it end Failed.
      /// </summary>
      public readonly TaskCompletionSource Finish = new TaskCompletionSource();
      public bool Started;
      public bool Disposed;
      /// <summary>
      /// Nullable, so null shows that no answer reached UserEntry.
      /// </summary>
      public MessageButton? Entry;

      public string ProgressInfo { get; private set; }
      public byte Progress { get; private set; }
      public string ReferenceKey { get; } = "Test";
      public CancellationTokenSource TokenSource { get; set; }

      public event TaskEventHandler ResponseRequired;
      public event EventHandler Changed;

      public Task ExecuteAsyncThread()
      {
         Started = true;
         // AddTask sets TokenSource before the task runs. WaitAsync ends with cancellation once
         // the token fires, even while Finish is unset.
         return Finish.Task.WaitAsync( TokenSource.Token );
      }

      public void Report( byte progress, string info )
      {
         Progress = progress;
         ProgressInfo = info;
         // Raised synchronously, so the item's Progress and ProgressInfo are updated before Report
         // returns.
         Changed?.Invoke( this, EventArgs.Empty );
      }

      public void Ask()
      {
         ResponseRequired?.Invoke( this, new MessageEventArgs( "Go on?", MessageIcon.Question, MessageButton.Yes, MessageButton.No ) );
      }

      public void UserEntry( MessageButton entry )
      {
         Entry = entry;
      }

      public void Dispose()
      {
         Disposed = true;
      }
   }
}
