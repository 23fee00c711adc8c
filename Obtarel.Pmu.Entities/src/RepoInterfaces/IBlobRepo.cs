/*
 * Blob repository keyed by string. FindExistingId gives a nullable id, FindExistingBlob gives the
 * blob, and SaveOrUpdate stores bytes under a key and returns a bool.
 */
using System.IO.Compression;
using System.Linq.Expressions;
using log4net;
using Obtarel.Pmu.Entities.Blocks;
using Obtarel.Pmu.Entities.RepoInterfaces;
using Obtarel.Collections;

namespace Obtarel.Pmu.Entities.RepoInterfaces
{
	public interface IBlobRepo : IRepo<Blob>
	{
		long? FindExistingId(string key);
		Blob FindExistingBlob(string key);
		bool SaveOrUpdate(string key, byte[] data);
	}
}
