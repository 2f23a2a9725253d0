/*
 * Hooks the TaskManager into the host's plugin lifecycle. OnLoadTypeSystem ensures the types
 * exist, registers the two operation handler classes by type FQN, and subscribes the delete hook.
 * OnLoadItems then creates the single plugin item if it is absent. Dispose disposes the
 * TaskManager singleton.
 */
using TELVEVIO.InfoPlatform.Core;
using TELVEVIO.InfoPlatform.Core.Collections;
using TELVEVIO.InfoPlatform.Core.Extensibility;
using TELVEVIO.InfoPlatform.Core.Plugin;
using TELVEVIO.InfoPlatform.Core.Plugin.Extensibility;

namespace TELVEVIO.InfoPlatform.Services.TaskManager
{
   public class PlugIn : IModelPlugin
   {
      internal static readonly ILogger SLog = Logging.GetCanonicalClassLevelLogger();

      public void Dispose()
      {
         TaskManager.Instance.Dispose();
      }

      /// <summary>
      /// Runtime parameters are not used.
      /// </summary>
      public void LoadParameters( NamedValueBag runtimeParameters )
      {
      }

      public void OnLoadTypeSystem()
      {
         PackageCreator.CreateIfNeeded();
         // Registration maps each type FQN to a handler class, so operations on PlugIn items go to
         // PlugInOperations and operations on Task items go to TaskOperations.
         PluginGlobals.Provider.RequestHandlerRegistry.Register<IOperationRequestHandler>( PackageCreator.PlugInTypeFqn, typeof( PlugInOperations ) );
         PluginGlobals.Provider.RequestHandlerRegistry.Register<IOperationRequestHandler>( PackageCreator.TaskTypeFqn, typeof( TaskOperations ) );

         // The delete hook is attached only when the Task type exposes IItemTypeSystemAccess.
         // Otherwise deletions are not reported to TaskManager.
         var itemTypeSystemAccess = PackageCreator.TaskItemType as IItemTypeSystemAccess;
         if( itemTypeSystemAccess != null )
            itemTypeSystemAccess.BeforeItemDeleted += TaskManager.BeforeItemDeleted;
      }

      public void OnLoadItems()
      {
         // Depends on OnLoadTypeSystem having set PlugInItemType. The item is named PackageName
         // under the System.Services property, which matches PlugInItemFqn.
         if( Item.GetInstance( PackageCreator.PlugInItemFqn ) == null )
            PackageCreator.PlugInItemType.CreateItem( Property.GetProperty( PackageCreator.PlugInParentFqn ), PackageCreator.PackageName );
      }
   }
}
