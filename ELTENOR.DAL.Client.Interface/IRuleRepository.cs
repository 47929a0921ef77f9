/*
 * Declares rule storage: list rules, fetch, add and delete them by id, and record rule executions,
 * which can be read back by rule id or batch id.
 */
using ELTENOR.Database.Client.Entities;
using System.Collections.Generic;

namespace ELTENOR.DAL.Client.Interface
{
    public interface IRuleRepository
    {
        IEnumerable<Rule> Get();

        Rule Get(int ruleId);

        void Add(Rule rule);

        void Delete(int ruleId);

        IEnumerable<RuleExecution> GetRuleExecutions(int ruleId);

        IEnumerable<RuleExecution> GetRuleExecutions(string batchId);

        void AddRuleExecution(RuleExecution ruleExecution);
    }
}
