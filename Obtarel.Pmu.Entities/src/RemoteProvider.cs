/*
 * Value types for version-tagged remote calls. Requests carry the caller's local version,
 * optionally with a group id. Results carry the remote version plus Changed and Succeeded flags,
 * and the RemoteResult and GroupResult factories set those flags consistently. GroupResults
 * collects versions per group.
 */
using System.Collections.Generic;
using System.Linq;

namespace Obtarel.Pmu.Entities
{
	public struct VoidRpc
	{
		/// <summary>
		/// Never assigned, so it holds default(VoidRpc), a value that carries no data.
		/// </summary>
		public static readonly VoidRpc Instance;
	}

	public struct RemoteResult<T>
	{
		public T Result { get; set; }

		public long RemoteVersion { get; set; }

		public bool Changed { get; set; }

		public bool Succeeded { get; set; }

		/// <summary>
		/// Success defaults to true here, but default(RemoteResult&lt;T&gt;) has Succeeded false,
		/// so an unset value reads as failed.
		/// </summary>
		public RemoteResult(T result, long version, bool changed, bool success = true)
		{
			Result = result;
			RemoteVersion = version;
			Changed = changed;
			Succeeded = success;
		}
	}

	public struct GroupResult<T, Tgroup>
	{
		public T Result { get; set; }

		public Tgroup GroupId { get; set; }

		public long RemoteVersion { get; set; }

		public bool Changed { get; set; }

		public bool Succeeded { get; set; }

		public GroupResult(T result, Tgroup id, long version, bool changed, bool success = true)
		{
			Result = result;
			GroupId = id;
			RemoteVersion = version;
			Changed = changed;
			Succeeded = success;
		}
	}

	public static class RemoteResult
	{
		public static RemoteResult<T> Changed<T>(T result, long ver)
		{
			return new RemoteResult<T>(result, ver, changed: true);
		}

		/// <summary>
		/// Unchanged and Failed both return default(T); only Succeeded tells them apart.
		/// </summary>
		public static RemoteResult<T> Unchanged<T>(long ver)
		{
			return new RemoteResult<T>(default(T), ver, changed: false);
		}

		public static RemoteResult<T> Failed<T>(long ver)
		{
			return new RemoteResult<T>(default(T), ver, changed: false, success: false);
		}
	}

	public struct GroupRequest<Tgroup>
	{
		public long LocalVersion { get; set; }

		public Tgroup Id { get; set; }

		public GroupRequest(Tgroup id, long version)
		{
			Id = id;
			LocalVersion = version;
		}
	}

	public struct RemoteRequest
	{
		public long LocalVersion { get; set; }

		public RemoteRequest(long version)
		{
			LocalVersion = version;
		}
	}

	public struct GroupVersion<Tgroup>
	{
		public readonly Tgroup GroupId;

		public readonly long Version;

		public GroupVersion(Tgroup id, long ver)
		{
			GroupId = id;
			Version = ver;
		}
	}

	public struct GroupResults<Tgroup>
	{
		public readonly IReadOnlyList<GroupVersion<Tgroup>> Groups;

		public GroupResults(IEnumerable<GroupVersion<Tgroup>> groups)
		{
			// An argument that is already an IReadOnlyList is kept as is, so later changes to it
			// show through; any other sequence is copied once with ToList.
			Groups = (groups as IReadOnlyList<GroupVersion<Tgroup>>) ?? groups.ToList();
		}
	}

	public static class GroupResult
	{
		public static GroupResult<T, Tgroup> Changed<T, Tgroup>(T item, Tgroup id, long ver)
		{
			return new GroupResult<T, Tgroup>(item, id, ver, changed: true);
		}

		/// <summary>
		/// Carries default(T) with Changed false; the group id and version still identify which
		/// group was checked.
		/// </summary>
		public static GroupResult<T, Tgroup> Unchanged<T, Tgroup>(Tgroup id, long ver)
		{
			return new GroupResult<T, Tgroup>(default(T), id, ver, changed: false);
		}
	}
}
