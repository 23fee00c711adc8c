/*
 * Rule repository with listings of online rules and non-hidden rules, and narrowed repositories
 * for given devices or for non-hidden rules. A native rule is found by its type and one or two
 * value definitions.
 */
using System.Collections.Generic;

namespace Obtarel.Pmu.Entities.RepoInterfaces
{
	public interface IAnalysisRuleRepo : IRepo<AnalysisRule>
	{
		IEnumerable<AnalysisRule> FindAllOnlineRules();
		IEnumerable<AnalysisRule> FindAllNonHiddenRules();
		IAnalysisRuleRepo GetRepoForDevices(IEnumerable<int> devices);
		IAnalysisRuleRepo GetNonHiddenRepo();
		AnalysisRule FindRule(NativeAnalysisRuleType nativeRuleType, ValueDefinition valueDef);
		AnalysisRule FindRule(NativeAnalysisRuleType nativeRuleType, ValueDefinition valueDefL, ValueDefinition valueDefR);
	}
}
