// Stands in for the common library's entity model (Fenlalio.CommonLibrary.Entities, .Serialization and
// .Collections): the entity base class, its registry of entity types, its XML form and its lists.
// Persist stands in for the database: it writes an entity's XML to EntityStore\<type name>\<Id>.xml.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Transactions;
using System.Xml;
using Fenlalio.CommonLibrary.Common;
using Fenlalio.CommonLibrary.Entities;
using Fenlalio.CommonLibrary.Serialization;

namespace Fenlalio.CommonLibrary.Collections
{
    /// <summary>
    /// List of entities.
    /// </summary>
    public class EntityList<T> : List<T>
    {
        /// <summary>
        /// Adds the item unless the list already holds it.
        /// </summary>
        /// <param name="item">Item to add</param>
        public void AddIfNew(T item)
        {
            if (!Contains(item))
                Add(item);
        }
    }

    /// <summary>
    /// List carried by service contracts.
    /// </summary>
    public class CustomList<T> : List<T>
    {
        /// <summary>
        /// Initializes a new instance holding the given items.
        /// </summary>
        /// <param name="items">Items of the list</param>
        public CustomList(IEnumerable<T> items) : base(items)
        {
        }

        /// <summary>
        /// The first item, or the default value when the list is empty.
        /// </summary>
        public T FirstOrDefault()
        {
            return Count > 0 ? this[0] : default(T);
        }
    }
}

namespace Fenlalio.CommonLibrary.Entities
{
    /// <summary>
    /// Base class of every entity.
    /// </summary>
    public abstract class BaseEntity
    {
        private static readonly object PersistLock = new object();

        /// <summary>
        /// Stored identifier; 0 until the entity is persisted.
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// Options of the transactions that entities are persisted in.
        /// </summary>
        public static TransactionOptions DefaultTransactionOptions
        {
            get
            {
                return new TransactionOptions() { IsolationLevel = IsolationLevel.ReadCommitted, Timeout = TransactionManager.DefaultTimeout };
            }
        }

        /// <summary>
        /// Fills this entity from the reader, which stands on this entity's element and is left on its end.
        /// </summary>
        /// <param name="reader">The reader</param>
        public void DeserializeFromXml(XmlReader reader)
        {
            EntityXmlSerializer.ReadEntity(reader, this);
        }

        /// <summary>
        /// Stores the entity, giving a new one the next free Id.
        /// </summary>
        public void Persist()
        {
            // The lock keeps two work items from taking the same Id.
            lock (PersistLock)
            {
                string folder = CommonSettings.Folder("EntityStore", GetType().Name);
                if (Id == 0)
                {
                    foreach (string file in Directory.GetFiles(folder, "*.xml"))
                        Id = Math.Max(Id, long.Parse(Path.GetFileNameWithoutExtension(file)));
                    Id++;
                }

                System.IO.File.WriteAllText(Path.Combine(folder, Id + ".xml"), EntityXmlSerializer.ToXml(this));
            }
        }

        /// <summary>
        /// A copy that shares the nested entities.
        /// </summary>
        internal BaseEntity MemberwiseCopy()
        {
            return (BaseEntity)MemberwiseClone();
        }
    }

    /// <summary>
    /// Entity operations that return the caller's own type.
    /// </summary>
    public static class BaseEntityExtensions
    {
        /// <summary>
        /// Copies the entity; a deep copy copies the whole graph through its XML form.
        /// </summary>
        /// <param name="entity">Entity to copy</param>
        /// <param name="deep">Whether nested entities are copied too</param>
        public static T Clone<T>(this T entity, bool deep) where T : BaseEntity
        {
            return (T)(deep ? EntityXmlSerializer.FromXml(EntityXmlSerializer.ToXml(entity)) : entity.MemberwiseCopy());
        }
    }

    /// <summary>
    /// Registry of the entity types that XML may name.
    /// </summary>
    public static class BaseEntityDeserializer
    {
        private static readonly Dictionary<string, Type> EntityTypes = new Dictionary<string, Type>();

        /// <summary>
        /// Registers every entity type of the assembly by its full name.
        /// </summary>
        /// <param name="assembly">Assembly holding entity types</param>
        public static void AddAssemblyTypes(Assembly assembly)
        {
            lock (EntityTypes)
            {
                foreach (Type type in assembly.GetTypes())
                {
                    if (type.IsSubclassOf(typeof(BaseEntity)) && !type.IsAbstract)
                        EntityTypes[type.FullName] = type;
                }
            }
        }

        /// <summary>
        /// A new entity of the registered type with that full name.
        /// </summary>
        internal static BaseEntity CreateEntity(string typeName)
        {
            Type type;
            lock (EntityTypes)
            {
                if (!EntityTypes.TryGetValue(typeName, out type))
                    throw new XmlException("Entity type not registered: " + typeName);
            }

            return (BaseEntity)Activator.CreateInstance(type);
        }
    }
}

namespace Fenlalio.CommonLibrary.Serialization
{
    /// <summary>
    /// The XML form of entities: an element named by the type's full name holding one element per
    /// property with a value; a scalar is its text, an entity or a list holds entity elements.
    /// </summary>
    public static class EntityXmlSerializer
    {
        /// <summary>
        /// The entity's XML form.
        /// </summary>
        /// <param name="entity">Entity to write</param>
        public static string ToXml(BaseEntity entity)
        {
            StringBuilder xml = new StringBuilder();
            using (XmlWriter writer = XmlWriter.Create(xml, new XmlWriterSettings() { Indent = true, OmitXmlDeclaration = true }))
            {
                WriteEntity(writer, entity);
            }

            return xml.ToString();
        }

        /// <summary>
        /// The entity that the XML holds.
        /// </summary>
        /// <param name="xml">An entity's XML form</param>
        public static BaseEntity FromXml(string xml)
        {
            using (XmlReader reader = XmlReader.Create(new StringReader(xml)))
            {
                reader.MoveToContent();
                return ReadChild(reader);
            }
        }

        /// <summary>
        /// Fills the entity from the reader, which stands on the entity's element and is left on its end.
        /// </summary>
        /// <param name="reader">The reader</param>
        /// <param name="entity">Entity to fill</param>
        public static void ReadEntity(XmlReader reader, BaseEntity entity)
        {
            if (reader.IsEmptyElement)
                return;

            reader.ReadStartElement();
            while (reader.MoveToContent() == XmlNodeType.Element)
            {
                PropertyInfo property = entity.GetType().GetProperty(reader.LocalName, BindingFlags.Public | BindingFlags.Instance);
                // Members that this model does not hold are passed over.
                if (property == null)
                    reader.Skip();
                else
                    property.SetValue(entity, ReadValue(reader, property.PropertyType, property.GetValue(entity)));
            }
        }

        private static BaseEntity ReadChild(XmlReader reader)
        {
            BaseEntity entity = BaseEntityDeserializer.CreateEntity(reader.LocalName);
            ReadEntity(reader, entity);
            reader.Read();
            return entity;
        }

        private static object ReadValue(XmlReader reader, Type type, object current)
        {
            bool isEntity = typeof(BaseEntity).IsAssignableFrom(type);
            if (!isEntity && !typeof(IList).IsAssignableFrom(type))
            {
                string text = reader.ReadElementContentAsString();
                Type valueType = Nullable.GetUnderlyingType(type) ?? type;
                if (valueType.IsEnum)
                    return Enum.Parse(valueType, text);
                if (valueType == typeof(DateTime))
                    return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                return Convert.ChangeType(text, valueType, CultureInfo.InvariantCulture);
            }

            object value = isEntity ? null : current;
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return value;
            }

            reader.ReadStartElement();
            while (reader.MoveToContent() == XmlNodeType.Element)
            {
                BaseEntity child = ReadChild(reader);
                if (isEntity)
                    value = child;
                else
                    ((IList)value).Add(child);
            }

            reader.ReadEndElement();
            return value;
        }

        private static void WriteEntity(XmlWriter writer, BaseEntity entity)
        {
            writer.WriteStartElement(entity.GetType().FullName);
            foreach (PropertyInfo property in entity.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                object value = property.GetValue(entity);
                // A property without a value (null, or a value type's default) is left out.
                if (value == null || (property.PropertyType.IsValueType && value.Equals(Activator.CreateInstance(property.PropertyType))))
                    continue;

                writer.WriteStartElement(property.Name);
                if (value is BaseEntity)
                    WriteEntity(writer, (BaseEntity)value);
                else if (value is IList)
                    foreach (BaseEntity item in (IList)value)
                        WriteEntity(writer, item);
                else if (value is DateTime)
                    writer.WriteString(((DateTime)value).ToString("o"));
                else
                    writer.WriteString(Convert.ToString(value, CultureInfo.InvariantCulture));
                writer.WriteEndElement();
            }

            writer.WriteEndElement();
        }
    }
}
