/*
 * Handles Cancel and Entry on Task items. It passes each item's PhysicalFqn to the TaskManager
 * singleton as the key for the task.
 */
using System;

using TELVEVIO.InfoPlatform.Core;
using TELVEVIO.InfoPlatform.Core.Collections;
using TELVEVIO.InfoPlatform.Core.Plugin;
using TELVEVIO.InfoPlatform.Core.Plugin.Extensibility;

namespace TELVEVIO.InfoPlatform.Services.TaskManager
{
    public class TaskOperations : IOperationRequestHandler
    {
        public Guid InstanceId { get; set; }


        public IOperationResult Invoke( IItem requestHandlingItem, IItem targetItem, IOperation operation, NamedValueBag parameterValues )
        {
            if( !targetItem.ItemType.Equals( PackageCreator.TaskItemType ) )
                return null;

            switch( operation.Name )
            {
                case PackageCreator.CancelOpName:
                    // Cancellation is only requested here. The result text tells the caller to
                    // wait for the task to finish.
                    TaskManager.Instance.CancelTask( targetItem.PhysicalFqn );
                    return new OperationResult( operation, "Cancel for this task execute. Wait until the task is finished." );

                case PackageCreator.EntryOpName:
                    // An empty entry returns false at once, without calling Response.
                    if( string.IsNullOrEmpty( parameterValues[ PackageCreator.EntryOpName ].ToString() ) )
                        return new OperationResult( operation, false );
                    // The Boolean from Response becomes the operation's "Result" output.
                    var result = TaskManager.Instance.Response( targetItem.PhysicalFqn, parameterValues[ PackageCreator.EntryOpName ].ToString() );
                    return new OperationResult( operation, result );

                default: // unknown operation... nevermind
                    return null;
            }
        }
    }
}
