// Stand-in for the host platform that loads the plug-in; it is not the real host. A plain in-memory
// type system, items with their property values, an operation handler registry and a logger, with
// only the members that the plug-in, its TaskManager, the example and the tests call.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

using TELVEVIO.InfoPlatform.Core.Collections;
using TELVEVIO.InfoPlatform.Core.Extensibility;
using TELVEVIO.InfoPlatform.Core.Plugin;
using TELVEVIO.InfoPlatform.Core.Plugin.Extensibility;

namespace TELVEVIO.InfoPlatform.Core
{
   /// <summary>
   /// Dotted names.
   /// </summary>
   public static class Namespace
   {
      public static class FQN
      {
         public static string AppendNamePart( string fqn, string part )
         {
            return fqn + "." + part;
         }

         public static string AppendNameParts( string fqn, params string[] parts )
         {
            return string.Join( ".", parts.Prepend( fqn ) );
         }
      }
   }

   public enum StockImageEnum
   {
      Process
   }

   public enum ParameterDirection
   {
      Input,
      Output
   }

   public interface ILogger
   {
      void Error( string text );
   }

   /// <summary>
   /// The one logger, which writes to standard error.
   /// </summary>
   public static class Logging
   {
      public static ILogger Logger { get; } = new ConsoleLogger();

      public static ILogger GetCanonicalClassLevelLogger()
      {
         return Logger;
      }

      private class ConsoleLogger : ILogger
      {
         public void Error( string text )
         {
            Console.Error.WriteLine( text );
         }
      }
   }

   public interface IPropertyType
   {
      string Name { get; }
      string Description { get; set; }
   }

   public interface IStringPropertyType : IPropertyType
   {
   }

   public interface IInt16PropertyType : IPropertyType
   {
   }

   public interface IEnumPropertyType : IPropertyType
   {
      DataType EnumDataType { get; }
   }

   public interface ICollectionPropertyType : IPropertyType
   {
      DataType CollectionDataType { get; }
   }

   public class DataType
   {
      public IEnumType EnumType { get; set; }
      public IItemType TargetItemType { get; set; }
   }

   /// <summary>
   /// Serves every kind of property type; a collection one gives each new item a collection of its
   /// own, any other one its default value.
   /// </summary>
   public class PropertyType : IStringPropertyType, IInt16PropertyType, IEnumPropertyType, ICollectionPropertyType
   {
      public string Name { get; set; }
      public string Description { get; set; }
      public object DefaultValue { get; set; }
      public bool IsCollection { get; set; }
      public DataType EnumDataType { get; } = new DataType();
      public DataType CollectionDataType { get; } = new DataType();
   }

   public interface IParameterType
   {
      ParameterDirection Direction { get; set; }
   }

   public interface IStringParameterType : IParameterType
   {
   }

   public interface IBooleanParameterType : IParameterType
   {
   }

   public class ParameterType : IStringParameterType, IBooleanParameterType
   {
      public ParameterDirection Direction { get; set; }
   }

   public interface IOperation
   {
      string Name { get; }
      string Description { get; set; }
      T CreateParameterType<T>( string name ) where T : class, IParameterType;
   }

   public class Operation : IOperation
   {
      public string Name { get; set; }
      public string Description { get; set; }

      public T CreateParameterType<T>( string name ) where T : class, IParameterType
      {
         return new ParameterType() as T;
      }
   }

   public interface IEnumType
   {
      IList<string> EnumValues { get; }
      void CreateEnumValue( string name );
   }

   /// <summary>
   /// Enum types by FQN, whose values are their names.
   /// </summary>
   public class EnumType : IEnumType
   {
      private static readonly Dictionary<string, EnumType> EnumTypes = new Dictionary<string, EnumType>();

      public IList<string> EnumValues { get; } = new List<string>();

      public void CreateEnumValue( string name )
      {
         EnumValues.Add( name );
      }

      public static IEnumType Get( string fqn )
      {
         return EnumTypes.GetValueOrDefault( fqn );
      }

      public static IEnumType Create( string name, string package )
      {
         var enumType = new EnumType();
         EnumTypes[ Namespace.FQN.AppendNameParts( ItemType.GetPackageFqn( package ), "EnumTypes", name ) ] = enumType;
         return enumType;
      }
   }

   public interface IItemType
   {
      string Fqn { get; }
      void SetIcon( StockImageEnum icon );
      T CreatePropertyType<T>( string name, object defaultValue = null ) where T : class, IPropertyType;
      void SetDefaultProperty( IPropertyType property );
      IOperation CreateOperation( string name );
      IItem CreateItem( IProperty parent, string name );
   }

   /// <summary>
   /// Item types by FQN, each with its base types; the Core Service type and the System item with
   /// its Services collection are there from the start.
   /// </summary>
   public class ItemType : IItemType, IItemTypeSystemAccess
   {
      private static readonly Dictionary<string, ItemType> ItemTypes = new Dictionary<string, ItemType>();

      static ItemType()
      {
         Create( "Service", "Core" );
         var systemType = Create( "System", "Core" );
         systemType.CreatePropertyType<ICollectionPropertyType>( "Services" );
         systemType.CreateItem( null, "System" );
      }

      public event EventHandler BeforeItemDeleted;

      public string Fqn { get; private set; }
      public List<IItemType> BaseTypes { get; private set; }
      public List<PropertyType> PropertyTypes { get; } = new List<PropertyType>();

      public static string GetPackageFqn( string package )
      {
         return Namespace.FQN.AppendNamePart( "Packages", package );
      }

      public static string GetFqn( string typeName, string package )
      {
         return Namespace.FQN.AppendNameParts( GetPackageFqn( package ), "ItemTypes", typeName );
      }

      public static IItemType Get( string typeName, string package )
      {
         return ItemTypes.GetValueOrDefault( GetFqn( typeName, package ) );
      }

      public static IItemType Create( string typeName, string package, List<IItemType> baseTypes = null )
      {
         var itemType = new ItemType { Fqn = GetFqn( typeName, package ), BaseTypes = baseTypes ?? new List<IItemType>() };
         ItemTypes[ itemType.Fqn ] = itemType;
         return itemType;
      }

      // The stand-in shows no items, so it needs no icon and no default property.
      public void SetIcon( StockImageEnum icon )
      {
      }

      public T CreatePropertyType<T>( string name, object defaultValue = null ) where T : class, IPropertyType
      {
         var propertyType = new PropertyType { Name = name, DefaultValue = defaultValue, IsCollection = typeof( T ) == typeof( ICollectionPropertyType ) };
         PropertyTypes.Add( propertyType );
         return propertyType as T;
      }

      public void SetDefaultProperty( IPropertyType property )
      {
      }

      public IOperation CreateOperation( string name )
      {
         return new Operation { Name = name };
      }

      public IItem CreateItem( IProperty parent, string name )
      {
         return new Item( this, (Property)parent, name );
      }

      internal IEnumerable<PropertyType> AllPropertyTypes()
      {
         return BaseTypes.Cast<ItemType>().SelectMany( baseType => baseType.AllPropertyTypes() ).Concat( PropertyTypes );
      }

      internal void RaiseBeforeItemDeleted( IItem item )
      {
         BeforeItemDeleted?.Invoke( item, EventArgs.Empty );
      }
   }

   public static class WellKnownItemTypes
   {
      public static readonly IItemType Object = ItemType.Create( "Object", "Core" );
   }

   public interface IItem
   {
      IItemType ItemType { get; }
      string PhysicalFqn { get; }
      object this[ string name ] { get; set; }
      IOperationResult Invoke( string operationName, NamedValueBag parameterValues );
      void Delete();
   }

   /// <summary>
   /// Items by physical FQN. Invoke hands the named operation, one the type does not declare
   /// included, to a new instance of the handler registered for the item's type; Delete raises the
   /// type's BeforeItemDeleted first.
   /// </summary>
   public class Item : IItem
   {
      private static readonly ConcurrentDictionary<string, Item> Items = new ConcurrentDictionary<string, Item>();
      private readonly Dictionary<string, object> values = new Dictionary<string, object>();
      private readonly Property parent;

      internal Item( ItemType itemType, Property parent, string name )
      {
         ItemType = itemType;
         this.parent = parent;
         PhysicalFqn = parent == null ? name : Namespace.FQN.AppendNamePart( parent.Fqn, name );
         foreach( var propertyType in itemType.AllPropertyTypes() )
            values[ propertyType.Name ] = propertyType.IsCollection ? new Property( Namespace.FQN.AppendNamePart( PhysicalFqn, propertyType.Name ) ) : propertyType.DefaultValue;
         Items[ PhysicalFqn ] = this;
         parent?.Items.Add( this );
      }

      public IItemType ItemType { get; }
      public string PhysicalFqn { get; }

      public object this[ string name ]
      {
         get
         {
            lock( values )
               return values[ name ];
         }
         set
         {
            lock( values )
               values[ name ] = value;
         }
      }

      public static IItem GetInstance( string fqn )
      {
         return Items.GetValueOrDefault( fqn );
      }

      public IOperationResult Invoke( string operationName, NamedValueBag parameterValues )
      {
         var handler = (IOperationRequestHandler)Activator.CreateInstance( PluginGlobals.Provider.RequestHandlerRegistry.HandlerTypes[ ItemType.Fqn ] );
         return handler.Invoke( this, this, new Operation { Name = operationName }, parameterValues );
      }

      public void Delete()
      {
         ((ItemType)ItemType).RaiseBeforeItemDeleted( this );
         Items.TryRemove( PhysicalFqn, out _ );
         parent?.Items.Remove( this );
      }
   }

   public interface IProperty
   {
      string Fqn { get; }
      List<IItem> Items { get; }
   }

   /// <summary>
   /// A collection property, found by ITEM.PROPERTY.
   /// </summary>
   public class Property : IProperty
   {
      internal Property( string fqn )
      {
         Fqn = fqn;
      }

      public string Fqn { get; }
      public List<IItem> Items { get; } = new List<IItem>();

      public static IProperty GetProperty( string fqn )
      {
         var split = fqn.LastIndexOf( '.' );
         return Item.GetInstance( fqn.Substring( 0, split ) )?[ fqn.Substring( split + 1 ) ] as IProperty;
      }
   }
}

namespace TELVEVIO.InfoPlatform.Core.Collections
{
   public class NamedValueBag : Dictionary<string, object>
   {
   }
}

namespace TELVEVIO.InfoPlatform.Core.Extensibility
{
   public interface IItemTypeSystemAccess
   {
      event EventHandler BeforeItemDeleted;
   }
}

namespace TELVEVIO.InfoPlatform.Core.Plugin
{
   /// <summary>
   /// A plug-in that the host loads: parameters, then the type system, then the items.
   /// </summary>
   public interface IModelPlugin : IDisposable
   {
      void LoadParameters( NamedValueBag runtimeParameters );
      void OnLoadTypeSystem();
      void OnLoadItems();
   }

   public static class PluginGlobals
   {
      public static Provider Provider { get; } = new Provider();
   }

   public class Provider
   {
      public RequestHandlerRegistry RequestHandlerRegistry { get; } = new RequestHandlerRegistry();
   }

   /// <summary>
   /// Handler types by the FQN of the item type they serve.
   /// </summary>
   public class RequestHandlerRegistry
   {
      public Dictionary<string, Type> HandlerTypes { get; } = new Dictionary<string, Type>();

      public void Register<T>( string typeFqn, Type handlerType )
      {
         HandlerTypes[ typeFqn ] = handlerType;
      }
   }
}

namespace TELVEVIO.InfoPlatform.Core.Plugin.Extensibility
{
   /// <summary>
   /// Answers the operations invoked on the items of one item type.
   /// </summary>
   public interface IOperationRequestHandler
   {
      Guid InstanceId { get; set; }
      IOperationResult Invoke( IItem requestHandlingItem, IItem targetItem, IOperation operation, NamedValueBag parameterValues );
   }

   public interface IOperationResult
   {
      IOperation Operation { get; }
      object Value { get; }
   }

   public class OperationResult : IOperationResult
   {
      public OperationResult( IOperation operation, object value )
      {
         Operation = operation;
         Value = value;
      }

      public IOperation Operation { get; }
      public object Value { get; }
   }
}
