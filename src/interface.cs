/*
 * Defines the contract for background tasks run by the TaskManager: progress reporting, a
 * cancellation source, change and response events, and the user's button choice. The three enums'
 * member names become the platform enum values.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using Newtonsoft.Json;

namespace TELVEVIO.InfoPlatform.Services.TaskManager
{
   public interface IAsyncTask : IDisposable
   {
      string ProgressInfo { get; }
      /// <summary>
      /// A byte, so 0–255, while the matching Task property is Int16.
      /// </summary>
      byte Progress { get; }
      string ReferenceKey { get; }

      Task ExecuteAsyncThread();

      /// <summary>
      /// Settable so that a token source can be assigned to the task from outside.
      /// </summary>
      CancellationTokenSource TokenSource { get; set; }

      event TaskEventHandler ResponseRequired;
      event EventHandler Changed;

      /// <summary>
      /// Receives the button the user chose in answer to ResponseRequired.
      /// </summary>
      void UserEntry( MessageButton entry );
   }

   public delegate void TaskEventHandler( object sender, MessageEventArgs e );

   #region Property Enums
   public enum Status
   {
      Pending,
      Waiting,
      Running,
      Canceling,
      Paused,
      Succeed,
      Failed,
      Canceled
   }

   public enum MessageIcon
   {
      Stop = 0x00000000,
      Hand = 0x00000010,
      Question = 0x00000020,
      Exclamation = 0x00000030,
      Asterisk = 0x00000040
   }

   public enum MessageButton
   {
      None = 0x00000000,
      OK = 0x00000001,
      Cancel = 0x00000002,
      Abort = 0x00000003,
      Retry = 0x00000004,
      Ignore = 0x00000005,
      Yes = 0x00000006,
      No = 0x00000007
   }
   #endregion
}
