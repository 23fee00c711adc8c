/*
 * A repository whose lookups, counts, batch saves and batch updates are scoped by an integer PMU
 * id, on top of the IRepo<T> operations.
 */
using System.Collections.Generic;
using Obtarel.Collections;

namespace Obtarel.Pmu.Entities
{
	public interface IPmuPartitionedRepo<T> : IRepo<T>
	{
		IEnumerable<T> FindAll(int pmuId);
		T FirstOrDefault(int pmuId);
		T LastOrDefault(int pmuId);
        int Count(int pmuId);
        void SaveMultiple(int pmuId, IEnumerable<T> items);
        void UpdateMultiple(int pmuId, IEnumerable<T> items);
	}
}
