using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace FenreRix.Parts
{
	/// <summary>
	/// KeyValuePair's read-only Key and Value are skipped by XmlSerializer, hence this settable
	/// pair; deserialization needs the parameterless constructor.
	/// </summary>
	[Serializable]
	public class SerializebleKeyValuePair<T, V>
	{
		public SerializebleKeyValuePair() : this(default(T), default(V)) { }
		public SerializebleKeyValuePair(T argKey, V argValue)
		{
			this.Key = argKey;
			this.Value = argValue;
		}
		public SerializebleKeyValuePair(KeyValuePair<T, V> arg) : this(arg.Key, arg.Value) { }
		public T Key { get; set; }
		public V Value { get; set; }
	}



	/// <summary>
	/// Идентификатор объекта, которым его можно однозначно идентифицировать
	/// Это также требуется и для привязки других объектов
	/// </summary>
	[Serializable]
	public class NavigationID : ICloneable
	{
		/// <summary>
		/// Пустая реализация
		/// </summary>
		public NavigationID()
			: this(string.Empty, TypeOfBinding.None, null)
		{
		}

		/// <summary>
		/// Идентификаторы powerpack-ов из которых загружалась страница, но в некоторых случаях могут быть чужими
		/// </summary>
		private Dictionary<Guid, bool> _powerPackIDs = new Dictionary<Guid, bool>();

		/// <summary>
		/// Идентификатор страницы
		/// </summary>
		/// <param name="guidOrType">Guid или полноименованный тип</param>
		/// <param name="typeOfBinding">Тип привязки</param>
		/// <param name="powerPacksIds">Идентификаторы powerpack-ов</param>
		public NavigationID(string guidOrType, TypeOfBinding typeOfBinding, IEnumerable<Guid> powerPacksIds)
		{
			GuidOrType = guidOrType;
			this.TypeOfBinding = typeOfBinding;
			// Null leaves the set empty.
			PowerPackIDs = (powerPacksIds == null ? null : powerPacksIds.ToArray());
		}

		/// <summary>
		/// Guid или полноименованный тип
		/// </summary>
		[XmlAttribute("ID")]
		public string GuidOrType { get; set; }
		/// <summary>
		/// Тип привязки
		/// </summary>
		[XmlAttribute("TypeOfID")]
		public TypeOfBinding TypeOfBinding { get; set; }
		/// <summary>
		/// Written as a PowerPack element with id children; an empty set reads back as null, so
		/// XmlSerializer omits the element.
		/// </summary>
		[XmlArray("PowerPack")]
		[XmlArrayItem("id", typeof(Guid), IsNullable = false)]
		public Guid[] PowerPackIDs //Идентификаторы powerpack-ов
		{
			get
			{
				var ids = _powerPackIDs.Keys.ToEnsureList();
				if (ids.Count() > 0)
				{
					return ids.ToEnsureArray();
				}
				return null;
			}
			set
			{
				// Assignment replaces rather than merges: old IDs are dropped before the new ones
				// are added.
				_powerPackIDs.Clear();
				if (value != null)
					SynchronizePowerPackIDs(value.ToEnsureList());
			}
		}



		/// <summary>
		/// Синхронизация Идентификаторы powerpack-ов в которых было явное объявление страницы
		/// </summary>
		/// <param name="ppIDs">Идентификаторы powerpack-ов в которых было явное объявление страницы</param>
		public void SynchronizePowerPackIDs(List<Guid> ppIDs)
		{
			if (ppIDs != null)
			{
				foreach (Guid itm in ppIDs)
				{
					// Indexer assignment, so a repeated ID is ignored instead of throwing as Add
					// would.
					_powerPackIDs[itm] = true;
				}
			}
		}

		/// <summary>
		/// Задает идентификатор powerpack-а в котором было явное объявление страницы
		/// </summary>
		/// <param name="ppID">Идентификатор powerpack-а</param>
		public void AddPP(Guid ppID)
		{
			_powerPackIDs[ppID] = true;
		}
		/// <summary>
		/// Удаляет идентификатор powerpack-а без явного объявления страницы, если этого не сделать к странице всегда будет вызываться предупреждение
		/// </summary>
		/// <param name="ppID">Идентификатор powerpack-а</param>
		public void RemovePP(Guid ppID)
		{
			// Removing an absent ID does nothing.
			_powerPackIDs.Remove(ppID);
		}

		/// <summary>
		/// Сравнение на равенство идентификаторов не учитывая PowerPackIDs, так как они участвуют только в выще идентификаторе фильтруемом уже по ним
		/// </summary>
		public static bool IsEqual(NavigationID nav1, NavigationID nav2)
		{
			// Both arguments must be non-null; pack IDs are ignored, so IDs declared by different
			// packs compare equal.
			return (nav1.GuidOrType == nav2.GuidOrType && nav1.TypeOfBinding == nav2.TypeOfBinding);
		}

		/// <summary>
		/// Копирует объект
		/// </summary>
		public NavigationID Clone()
		{
			// The IDs go through the constructor, so the clone gets its own dictionary.
			return new NavigationID(GuidOrType, TypeOfBinding, PowerPackIDs);
		}
		#region Члены ICloneable

		object ICloneable.Clone()
		{
			return this.Clone();
		}

		#endregion
	}
}
