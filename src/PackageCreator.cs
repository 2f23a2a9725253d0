/*
 * Builds the TaskManager package's type model in the platform type system. It creates three enum
 * types from the Status, MessageIcon and MessageButton enums, a Task item type, and a PlugIn item
 * type whose Tasks collection holds Task items. CreateIfNeeded looks up each type and creates only
 * the missing ones. It keeps every type in a static field, which the plugin and the operation
 * handlers read later. The order is fixed: the enums come before Task, because Task's Status
 * property needs EnumStatusType, and Task comes before PlugIn, because the Tasks collection
 * targets TaskItemType.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using TELVEVIO.InfoPlatform.Core;
using TELVEVIO.InfoPlatform.Core.Collections;
using TELVEVIO.InfoPlatform.Core.Plugin;

namespace TELVEVIO.InfoPlatform.Services.TaskManager
{
    internal static class PackageCreator
    {
        #region Definitions

      public const string PackageName = "TaskManager";
      public const string PlugInName = "PlugIn";
      
      internal static readonly string PackageFqn = ItemType.GetPackageFqn( PackageName );
      internal static readonly string PlugInTypeName = TELVEVIO.InfoPlatform.Core.Namespace.FQN.AppendNamePart( PackageName, PlugInName );
      internal static readonly string PlugInTypeFqn = ItemType.GetFqn( PlugInTypeName, PackageName );
      /// <summary>
      /// PlugInParentFqn is a const, so using it here, before its declaration, reads its value. A
      /// static readonly field declared further down would still be null at this point.
      /// </summary>
      internal static readonly string PlugInItemFqn = TELVEVIO.InfoPlatform.Core.Namespace.FQN.AppendNamePart( PlugInParentFqn, PackageName );
      /// <summary>
      /// Stays null until CreateIfNeeded resolves or creates it. CreateIfNeeded also uses it to
      /// tell whether the types are already loaded in this process.
      /// </summary>
      internal static IItemType PlugInItemType;
      public const string CancelAllTasksOpName = "CancelAllTasks";
      public const string MaxSimTaskPropName = "MaxSimTask";
      public const string TasksPropName = "Tasks";
      public const string PlugInParentFqn = "System.Services";

      public const string TaskName = "Task";

      internal static readonly string TaskTypeName = TELVEVIO.InfoPlatform.Core.Namespace.FQN.AppendNamePart( PackageName, TaskName );
      internal static readonly string TaskTypeFqn = ItemType.GetFqn( TaskTypeName, PackageName );
      /// <summary>
      /// Set by CreateIfNeeded. TaskOperations compares target items against this type, and PlugIn
      /// hooks item deletion on it.
      /// </summary>
      internal static IItemType TaskItemType;
      public const string CancelOpName = "Cancel";
      public const string EntryOpName = "Entry";
      public const string RefFqnPropName = "ReferenceKey";
      public const string ProgressPropName = "Progress";
      public const string ProgressInfoPropName = "ProgressInfo";
      public const string StatusPropName = "Status";
      public const string MessagePropName = "Message";
      public const string MessageIconPropName = "MessageIcon";
      public const string MessageButtonPropName = "MessageButtons";

      public const string EnumStatus = "Status";

      public static readonly string EnumStatusName = TELVEVIO.InfoPlatform.Core.Namespace.FQN.AppendNamePart( PackageName, EnumStatus );
      public static readonly string EnumStatusFqn = TELVEVIO.InfoPlatform.Core.Namespace.FQN.AppendNameParts( PackageFqn, "EnumTypes", EnumStatusName );

      /// <summary>
      /// Resolved first because CreateTask takes its first value as the Status default and binds
      /// the property to this type.
      /// </summary>
      internal static IEnumType EnumStatusType;
      public const string EnumIcon = "MessageIcons";

      internal static readonly string EnumIconName = TELVEVIO.InfoPlatform.Core.Namespace.FQN.AppendNamePart( PackageName, EnumIcon );
      internal static readonly string EnumIconFqn = TELVEVIO.InfoPlatform.Core.Namespace.FQN.AppendNameParts( PackageFqn, "EnumTypes", EnumIconName );

      internal static IEnumType EnumIconType;
      public const string EnumButtons = "MessageButtons";

      internal static readonly string EnumButtonsName = TELVEVIO.InfoPlatform.Core.Namespace.FQN.AppendNamePart( PackageName, EnumButtons );
      internal static readonly string EnumButtonsFqn = TELVEVIO.InfoPlatform.Core.Namespace.FQN.AppendNameParts( PackageFqn, "EnumTypes", EnumButtonsName );

      internal static IEnumType EnumButtonsType;

      #endregion

      /// <summary>
      /// Returns at once only if the package item exists and its types are already resolved, so a
      /// later start still resolves the types that the host kept.
      /// Any failure is logged and rethrown as InvalidOperationException.
      /// </summary>
      internal static void CreateIfNeeded()
      {
         try
         {
            var package = Item.GetInstance( PackageFqn );
            // The package item alone is not enough to return early. If this process has not yet
            // resolved the types, the static fields would stay null.
            if( package != null && PlugInItemType != null )
               return;

            // Each lookup fills its static field. A Create method runs only when the lookup
            // returns null, so repeated starts reuse the existing types.
            EnumStatusType = EnumType.Get( EnumStatusFqn );
            if( EnumStatusType == null )
               CreateStatus();

            EnumIconType = EnumType.Get( EnumIconFqn );
            if( EnumIconType == null )
               CreateIcon();

            EnumButtonsType = EnumType.Get( EnumButtonsFqn );
            if( EnumButtonsType == null )
               CreateButtons();

            TaskItemType = ItemType.Get( TaskTypeName, PackageName );
            if( TaskItemType == null )
               CreateTask();

            // Resolved last because CreatePlugIn points the Tasks collection at TaskItemType.
            PlugInItemType = ItemType.Get( PlugInTypeName, PackageName );
            if( PlugInItemType == null )
               CreatePlugIn();
         }
         catch( Exception e )
         {
            var error = @"Error loading PlugIn TaskManager" + e.Message;

            // The error is logged first, then a new exception carrying the same text is thrown to
            // the host.
            Logging.Logger.Error( error );
            throw new InvalidOperationException( string.Format( CultureInfo.InvariantCulture, "{0}", error ) );
         }
      }

      /// <summary>
      /// Enum.GetValues returns members sorted by numeric value, so the enum values are created as
      /// "Pending", "Waiting", … "Canceled". "Pending" therefore becomes EnumValues[0].
      /// </summary>
      private static void CreateStatus()
      {
         EnumStatusType = EnumType.Create( EnumStatusName, PackageName );

         foreach( var value in Enum.GetValues( typeof( Status ) ) )
         {
            EnumStatusType.CreateEnumValue( value.ToString() );
         }
      }

      /// <summary>
      /// Only the member names are stored, in numeric order Stop (0), Hand (0x10), … Asterisk
      /// (0x40). The numeric values are not carried over.
      /// </summary>
      private static void CreateIcon()
      {
         EnumIconType = EnumType.Create( EnumIconName, PackageName );

         foreach( var value in Enum.GetValues( typeof( MessageIcon ) ) )
         {
            EnumIconType.CreateEnumValue( value.ToString() );
         }
      }

      /// <summary>
      /// Stores the names None through No. None comes first because its value is 0.
      /// </summary>
      private static void CreateButtons()
      {
         EnumButtonsType = EnumType.Create( EnumButtonsName, PackageName );

         foreach( var value in Enum.GetValues( typeof( MessageButton ) ) )
         {
            EnumButtonsType.CreateEnumValue( value.ToString() );
         }
      }

      /// <summary>
      /// Message, MessageIcon and MessageButtons are plain string properties, not bound to the icon
      /// and button enum types.
      /// </summary>
      private static void CreateTask()
      {
         TaskItemType = ItemType.Create( TaskTypeName, PackageName );
         TaskItemType.SetIcon( StockImageEnum.Process );
         TaskItemType.CreatePropertyType<IStringPropertyType>( RefFqnPropName ).Description = "Reference Key for this Task";
         TaskItemType.CreatePropertyType<IStringPropertyType>( ProgressInfoPropName ).Description = "Current Progress Info of this Task";
         // Progress starts at 0.
         TaskItemType.CreatePropertyType<IInt16PropertyType>( ProgressPropName, 0 ).Description = "Current Progress of this Task";
         TaskItemType.CreatePropertyType<IStringPropertyType>( MessagePropName );
         TaskItemType.CreatePropertyType<IStringPropertyType>( MessageIconPropName );
         TaskItemType.CreatePropertyType<IStringPropertyType>( MessageButtonPropName );

         // The default is the first created value, "Pending". This needs EnumStatusType resolved
         // and holding at least one value.
         var status = TaskItemType.CreatePropertyType<IEnumPropertyType>( StatusPropName, EnumStatusType.EnumValues[ 0 ] );
         status.Description = "Current Status of this Task";
         status.EnumDataType.EnumType = EnumStatusType;

         // TaskOperations handles Cancel and writes its text into the string output "Result".
         var cancelOp = TaskItemType.CreateOperation( CancelOpName );
         cancelOp.Description = "Cancel this Task";
         var cancelResult = cancelOp.CreateParameterType<IStringParameterType>( "Result" );
         cancelResult.Direction = ParameterDirection.Output;

         var entryOp = TaskItemType.CreateOperation( EntryOpName );
         // The input parameter has the same name as the operation, "Entry". TaskOperations reads
         // it under that key.
         var entryInput = entryOp.CreateParameterType<IStringParameterType>( EntryOpName );
         entryInput.Direction = ParameterDirection.Input;
         var entryResult = entryOp.CreateParameterType<IBooleanParameterType>( "Result" );
         entryResult.Direction = ParameterDirection.Output;
      }

      private static void CreatePlugIn()
      {

         // The plugin type inherits from the Core package's Service type and from the well-known
         // Object type.
         var serviceTypeObject = ItemType.Get( "Service", "Core" );

         PlugInItemType = ItemType.Create( PlugInTypeName, PackageName, new List<IItemType>() { serviceTypeObject, WellKnownItemTypes.Object } );

         // Tasks becomes the default property and lists items of TaskItemType, so CreateTask must
         // have run first.
         var tasksProp = PlugInItemType.CreatePropertyType<ICollectionPropertyType>( TasksPropName );
         tasksProp.CollectionDataType.TargetItemType = TaskItemType;
         PlugInItemType.SetDefaultProperty( tasksProp );
         tasksProp.Description = "Shows all running task";

         // Defaults to 20 simultaneous tasks.
         var maxSimTaskProp = PlugInItemType.CreatePropertyType<IInt16PropertyType>( MaxSimTaskPropName, 20 );
         maxSimTaskProp.Description = "Maximal number of simultaneous running Tasks";

         var cancelOp = PlugInItemType.CreateOperation( CancelAllTasksOpName );
         cancelOp.Description = "Cancel all Tasks";
         var opResult = cancelOp.CreateParameterType<IStringParameterType>( "Result" );
         opResult.Direction = ParameterDirection.Output;
      }
   }
}
