/*
 * Handles operations invoked on the TaskManager plugin item. Only CancelAllTasks is answered; any
 * other operation or target type yields null.
 */
using System;

using TELVEVIO.InfoPlatform.Core;
using TELVEVIO.InfoPlatform.Core.Collections;
using TELVEVIO.InfoPlatform.Core.Plugin;
using TELVEVIO.InfoPlatform.Core.Plugin.Extensibility;

namespace TELVEVIO.InfoPlatform.Services.TaskManager
{
    public class PlugInOperations : IOperationRequestHandler
    {
        public Guid InstanceId { get; set; }


        public IOperationResult Invoke( IItem requestHandlingItem, IItem targetItem, IOperation operation, NamedValueBag parameterValues )
        {
            // Items of other types are left unhandled by returning null.
            if( !targetItem.ItemType.Equals( PackageCreator.PlugInItemType ) )
                return null;

            if( operation.Name == PackageCreator.CancelAllTasksOpName )
            {
                TaskManager.Instance.CancelAllTasks();

                // Returns as soon as cancellation is requested. Tasks may still be running, as the
                // result text says.
                return new OperationResult( operation, "Cancel for all tasks execute. Wait until all operations are finished." );
            }

            return null;
        }
    }
}
