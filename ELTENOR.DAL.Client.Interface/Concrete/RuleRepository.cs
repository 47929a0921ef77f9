/*
 * Reads and stages changes to rules and their execution records through a shared DatabaseContext.
 * Add, Delete and AddRuleExecution only mark entities on the context, so nothing reaches the
 * database until the caller saves that context.
 */
using Microsoft.EntityFrameworkCore;
using ELTENOR.Database.Client;
using ELTENOR.Database.Client.Entities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ELTENOR.DAL.Client.Interface.Concrete
{
    public class RuleRepository : IRuleRepository
    {
        private readonly DatabaseContext DbContext;

        public RuleRepository(DatabaseContext databaseContext)
        {
            DbContext = databaseContext;
        }

        public IEnumerable<Rule> Get()
        {
            return DbContext.Rules.ToList();
        }

        public Rule Get(int ruleId)
        {
            // Single throws when no rule, or more than one rule, has this id.
            return DbContext.Rules.Single(m => m.Id == ruleId);
        }
        
        public void Add(Rule rule)
        {
            DbContext.Rules.Add(rule);
        }

        public void Delete(int ruleId)
        {
            // Removing the filtered set instead of looking the rule up first means an unknown id
            // does nothing rather than throwing.
            DbContext.Rules.RemoveRange(DbContext.Rules.Where(m => m.Id == ruleId));
        }

        public IEnumerable<RuleExecution> GetRuleExecutions(int ruleId)
        {
            return DbContext.RuleExecutions.Where(m => m.RuleId == ruleId);
        }

        public IEnumerable<RuleExecution> GetRuleExecutions(string batchId)
        {
            return DbContext.RuleExecutions.Where(m => m.BatchId == batchId);
        }

        public void AddRuleExecution(RuleExecution ruleExecution)
        {
            DbContext.RuleExecutions.Add(ruleExecution);
        }
    }
}
