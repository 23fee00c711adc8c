/*
 * Declares queries for value definitions. They include a view narrowed by device ids that returns
 * the same interface, and lookup of the definitions derived from a given one.
 */
using System.Collections.Generic;
using Obtarel.Core;

namespace Obtarel.Pmu.Entities.RepoInterfaces
{
    public interface IValueDefinitionRepo : IRepo<ValueDefinition>
    {
        IValueDefinitionRepo GetRepoForDevices(IEnumerable<int> devices);

        IEnumerable<ValueDefinition> FindDerivedDefinitions(ValueDefinition def);

        /// <summary>
        /// Every filter after pmuId is nullable and defaults to null, so a caller can name only
        /// some of the properties.
        /// </summary>
        IEnumerable<ValueDefinition> FindByProperties(
            int pmuId, QuantityType? qty = null, AnalysisVectorType? vect = null,
            AnalysisProperty? property = null, AnalysisProcessing? processing = null, int? phaseNumber = null);
    }
}
