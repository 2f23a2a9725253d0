using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using TELVEVIO.InfoPlatform.Core;

namespace TELVEVIO.InfoPlatform.Services.TaskManager
{
   /// <summary>
   /// Runs the background tasks that other code hands it, each shown as a Task item in the service
   /// item's Tasks collection, at most MaxSimTask at once; the others stay Pending until one ends.
   /// </summary>
   public sealed class TaskManager : IDisposable
   {
      /// <summary>
      /// The plug-in's one TaskManager.
      /// </summary>
      public static readonly TaskManager Instance = new TaskManager();

      // Tasks by their items' PhysicalFqn, the Pending ones in the order they came and how many
      // run: all guarded by locking tasks.
      private readonly Dictionary<string, IAsyncTask> tasks = new Dictionary<string, IAsyncTask>();
      private readonly List<string> pending = new List<string>();
      private int running;
      private int count;

      private TaskManager()
      {
      }

      /// <summary>
      /// Shows the task as a Task item and starts it as soon as fewer than MaxSimTask run.
      /// </summary>
      public IItem AddTask( IAsyncTask task )
      {
         var tasksProperty = (IProperty)Item.GetInstance( PackageCreator.PlugInItemFqn )[ PackageCreator.TasksPropName ];
         var item = PackageCreator.TaskItemType.CreateItem( tasksProperty, PackageCreator.TaskName + Interlocked.Increment( ref count ) );
         item[ PackageCreator.RefFqnPropName ] = task.ReferenceKey;
         task.TokenSource = new CancellationTokenSource();
         task.Changed += ( sender, e ) =>
         {
            item[ PackageCreator.ProgressPropName ] = (short)task.Progress;
            item[ PackageCreator.ProgressInfoPropName ] = task.ProgressInfo;
         };
         task.ResponseRequired += ( sender, e ) =>
         {
            item[ PackageCreator.MessagePropName ] = e.Message;
            item[ PackageCreator.MessageIconPropName ] = e.Icon.ToString();
            item[ PackageCreator.MessageButtonPropName ] = string.Join( ",", e.Buttons );
            SetStatus( item, Status.Waiting );
         };
         lock( tasks )
         {
            tasks[ item.PhysicalFqn ] = task;
            pending.Add( item.PhysicalFqn );
         }
         StartPending();
         return item;
      }

      /// <summary>
      /// Cancels the item's task: a Pending one ends Canceled without starting, a running or waiting
      /// one shows Canceling until it ends.
      /// </summary>
      public void CancelTask( string fqn )
      {
         IAsyncTask task;
         lock( tasks )
         {
            if( !tasks.TryGetValue( fqn, out task ) )
               return;
            var item = Item.GetInstance( fqn );
            if( pending.Remove( fqn ) )
               SetStatus( item, Status.Canceled );
            else if( GetStatus( item ) == Status.Running || GetStatus( item ) == Status.Waiting )
               SetStatus( item, Status.Canceling );
         }
         // Outside the lock: the task may end on this thread as it is canceled.
         task.TokenSource.Cancel();
      }

      /// <summary>
      /// Cancels every task.
      /// </summary>
      public void CancelAllTasks()
      {
         foreach( var fqn in TaskFqns() )
            CancelTask( fqn );
      }

      /// <summary>
      /// Hands the user's answer, a MessageButton's name, to the item's task; false where the answer
      /// names no MessageButton or the item has no task.
      /// </summary>
      public bool Response( string fqn, string entry )
      {
         IAsyncTask task;
         lock( tasks )
         {
            if( !tasks.TryGetValue( fqn, out task ) || !Enum.IsDefined( typeof( MessageButton ), entry ) )
               return false;
            var item = Item.GetInstance( fqn );
            if( GetStatus( item ) == Status.Waiting )
               SetStatus( item, Status.Running );
         }
         task.UserEntry( (MessageButton)Enum.Parse( typeof( MessageButton ), entry ) );
         return true;
      }

      /// <summary>
      /// Cancels, disposes and forgets the task of a Task item that is about to be deleted.
      /// </summary>
      public static void BeforeItemDeleted( object sender, EventArgs e )
      {
         Instance.Forget( ((IItem)sender).PhysicalFqn );
      }

      /// <summary>
      /// Cancels, disposes and forgets every task.
      /// </summary>
      public void Dispose()
      {
         foreach( var fqn in TaskFqns() )
            Forget( fqn );
      }

      private void Forget( string fqn )
      {
         CancelTask( fqn );
         IAsyncTask task;
         lock( tasks )
         {
            if( !tasks.Remove( fqn, out task ) )
               return;
         }
         task.Dispose();
      }

      private List<string> TaskFqns()
      {
         lock( tasks )
            return tasks.Keys.ToList();
      }

      // MaxSimTask is read from the service item each time, so that a changed value applies.
      private void StartPending()
      {
         lock( tasks )
         {
            var maxSimTasks = Convert.ToInt32( Item.GetInstance( PackageCreator.PlugInItemFqn )[ PackageCreator.MaxSimTaskPropName ] );
            while( running < maxSimTasks && pending.Count > 0 )
            {
               var fqn = pending[ 0 ];
               pending.RemoveAt( 0 );
               running++;
               _ = Run( Item.GetInstance( fqn ), tasks[ fqn ] );
            }
         }
      }

      // Runs on the thread pool, whatever context the caller has.
      private async Task Run( IItem item, IAsyncTask task )
      {
         SetStatus( item, Status.Running );
         Exception error = null;
         try
         {
            await Task.Run( task.ExecuteAsyncThread ).ConfigureAwait( false );
         }
         catch( Exception e )
         {
            error = e;
         }
         lock( tasks )
         {
            running--;
            if( task.TokenSource.IsCancellationRequested )
               SetStatus( item, Status.Canceled );
            else if( error != null )
            {
               item[ PackageCreator.MessagePropName ] = error.Message;
               SetStatus( item, Status.Failed );
            }
            else
               SetStatus( item, Status.Succeed );
         }
         StartPending();
      }

      private static Status GetStatus( IItem item )
      {
         return (Status)Enum.Parse( typeof( Status ), (string)item[ PackageCreator.StatusPropName ] );
      }

      private static void SetStatus( IItem item, Status status )
      {
         item[ PackageCreator.StatusPropName ] = status.ToString();
      }
   }
}
