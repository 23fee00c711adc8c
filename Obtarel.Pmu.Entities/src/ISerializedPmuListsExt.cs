/*
 * Reads and writes three integer PMU lists (visible, admin and event) that an ISerializedPmuLists
 * stores as strings. Every getter and setter goes through the same
 * CommaSeparatedIntListSerializer.WithDashes instance, so each list round-trips in one format. A
 * setter replaces the whole stored string.
 */
using System.Collections.Generic;
using Obtarel.Parsing;

namespace Obtarel.Pmu.Entities
{
	public static class ISerializedPmuListsExt
	{
		public static IEnumerable<int> GetListOfVisiblePmus(this ISerializedPmuLists lists)
		{
			return Deserialize(lists.PmusView);
		}

		public static void SetListOfVisiblePmus(this ISerializedPmuLists lists, IEnumerable<int> pmus)
		{
			lists.PmusView = Serialize(pmus);
		}

		public static IEnumerable<int> GetListOfAdminPmus(this ISerializedPmuLists lists)
		{
			return Deserialize(lists.PmusAdmin);
		}

		public static void SetListOfAdminPmus(this ISerializedPmuLists lists, IEnumerable<int> pmus)
		{
			lists.PmusAdmin = Serialize(pmus);
		}

		public static IEnumerable<int> GetListOfEventPmus(this ISerializedPmuLists lists)
		{
			return Deserialize(lists.PmusEvents);
		}

		public static void SetListOfEventPmus(this ISerializedPmuLists lists, IEnumerable<int> pmus)
		{
			lists.PmusEvents = Serialize(pmus);
		}

		private static IEnumerable<int> Deserialize(string list)
		{
			// Both private helpers share this serializer, so changing it changes the stored format
			// of all three lists.
			return CommaSeparatedIntListSerializer.WithDashes.Deserialize(list);
		}

		private static string Serialize(IEnumerable<int> pmus)
		{
			return CommaSeparatedIntListSerializer.WithDashes.Serialize(pmus);
		}
	}
}
