/*
 * Drives the TaskManager plug-in from a host. It loads the plug-in, then looks up the service item
 * and adds two ExampleTasks, each becoming a Task item. It then sends entries and cancels through
 * the items' Invoke operations. The tasks run on the thread pool, so Print polls an item's Status
 * before showing its properties.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using TELVEVIO.InfoPlatform.Core;
using TELVEVIO.InfoPlatform.Core.Collections;
using TELVEVIO.InfoPlatform.Services.TaskManager;

/// <summary>
/// Does the host's part: loads the plug-in, hands its TaskManager two tasks, invokes the operations
/// on their items, deletes one and unloads the plug-in, printing what the items show.
/// </summary>
public static class Program
{
   public static void Main()
   {
      var plugIn = new PlugIn();
      plugIn.LoadParameters( new NamedValueBag() );
      // The service item is looked up only after these load calls.
      plugIn.OnLoadTypeSystem();
      plugIn.OnLoadItems();
      var service = Item.GetInstance( "System.Services.TaskManager" );
      Console.WriteLine( "Loaded " + service.PhysicalFqn + ", MaxSimTask " + service[ "MaxSimTask" ] );

      var asking = TaskManager.Instance.AddTask( new ExampleTask( "report", "Overwrite the report?" ) );
      // A null question keeps this task running until its token is canceled.
      var endless = TaskManager.Instance.AddTask( new ExampleTask( "import", null ) );
      Print( asking, Status.Waiting );
      Print( endless, Status.Running );
      // The empty entry names no MessageButton, so it comes before the real answer "Yes".
      Invoke( asking, "Entry", "" );
      Invoke( asking, "Entry", "Yes" );
      Print( asking, Status.Succeed );
      // Cancelling the token ends the task's infinite delay; TaskManager's Run sees the request
      // and sets Canceled.
      Invoke( endless, "Cancel", null );
      Print( endless, Status.Canceled );
      Invoke( service, "CancelAllTasks", null );
      asking.Delete();
      Console.WriteLine( "Deleted " + asking.PhysicalFqn + "; tasks left: " + ((IProperty)service[ "Tasks" ]).Items.Count );
      plugIn.Dispose();
   }

   private static void Invoke( IItem item, string operation, string entry )
   {
      var result = item.Invoke( operation, new NamedValueBag { { "Entry", entry } } );
      Console.WriteLine( "{0} '{1}' -> {2}", operation, entry, result.Value );
   }

   // Waits at most five seconds for the status, then prints the item.
   private static void Print( IItem item, Status status )
   {
      // Polling is capped at 500 × 10 ms, about five seconds. After that the item prints with
      // whatever Status it has.
      for( var i = 0; i < 500 && (string)item[ "Status" ] != status.ToString(); i++ )
         Thread.Sleep( 10 );
      Console.WriteLine( "{0} {1}: Status {2}, Progress {3}, ProgressInfo '{4}', Message '{5}'", item.PhysicalFqn, item[ "ReferenceKey" ], item[ "Status" ], item[ "Progress" ], item[ "ProgressInfo" ], item[ "Message" ] );
   }

   /// <summary>
   /// Reports progress, then asks its question and ends when it is answered; without a question it
   /// runs until it is canceled.
   /// </summary>
   private class ExampleTask( string referenceKey, string question ) : IAsyncTask
   {
      /// <summary>
      /// Only UserEntry completes this, and ExecuteAsyncThread awaits it after raising
      /// ResponseRequired.
      /// </summary>
      private readonly TaskCompletionSource<MessageButton> answer = new TaskCompletionSource<MessageButton>();

      public string ProgressInfo { get; private set; } = "Half done";
      /// <summary>
      /// The first Changed event copies this 50 and "Half done" into the item.
      /// </summary>
      public byte Progress { get; private set; } = 50;
      public string ReferenceKey { get; } = referenceKey;
      public CancellationTokenSource TokenSource { get; set; }

      public event TaskEventHandler ResponseRequired;
      public event EventHandler Changed;

      public async Task ExecuteAsyncThread()
      {
         Changed?.Invoke( this, EventArgs.Empty );
         if( question == null )
            await Task.Delay( Timeout.Infinite, TokenSource.Token );
         ResponseRequired?.Invoke( this, new MessageEventArgs( question, MessageIcon.Question, MessageButton.Yes, MessageButton.No ) );
         // WaitAsync lets a cancel end the wait even though no answer has come.
         var entry = await answer.Task.WaitAsync( TokenSource.Token );
         ( Progress, ProgressInfo ) = ( 100, "Answered " + entry );
         Changed?.Invoke( this, EventArgs.Empty );
      }

      public void UserEntry( MessageButton entry )
      {
         // TrySetResult keeps only the first answer; later ones are ignored instead of throwing.
         answer.TrySetResult( entry );
      }

      public void Dispose()
      {
         // TaskManager's Forget calls this after cancelling the task.
         Console.WriteLine( "Disposed task " + ReferenceKey );
      }
   }
}
