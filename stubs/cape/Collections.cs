// Stands in for the outside library cape, which no registry serves: Vector and Map, null-safe
// helpers on top of .NET lists and dictionaries.
using System.Collections.Generic;

namespace cape
{
	public static class Vector
	{
		public static T get<T>(List<T> list, int index)
		{
			if(list == null || index < 0 || index >= list.Count) {
				return default(T);
			}
			return list[index];
		}

		public static int getSize<T>(List<T> list)
		{
			return list == null ? 0 : list.Count;
		}

		public static void prepend<T>(List<T> list, T item)
		{
			list?.Insert(0, item);
		}
	}

	public static class Map
	{
		public static V get<K,V>(Dictionary<K,V> map, K key)
		{
			if(map == null || key == null || map.TryGetValue(key, out V v) == false) {
				return default(V);
			}
			return v;
		}

		public static List<K> getKeys<K,V>(Dictionary<K,V> map)
		{
			if(map == null) {
				return null;
			}
			return new List<K>(map.Keys);
		}
	}
}
