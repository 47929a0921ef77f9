/*
 * Rule definition whose name, description, using list, global variables, rule code and test code
 * are all marked Sensitive.
 */
namespace ELTENOR.Database.Client.Entities
{
    public class Rule
    {
        public int Id { get; set; }
        [Attributes.Sensitive()]
        public string RuleName { get; set; }
        [Attributes.Sensitive()]
        public string Description { get; set; }
        [Attributes.Sensitive()]
        public string Using { get; set; }
        [Attributes.Sensitive()]
        public string GlobalVariables { get; set; }
        [Attributes.Sensitive()]
        public string RuleCode { get; set; }
        [Attributes.Sensitive()]
        public string TestCode { get; set; }
        /// <summary>
        /// Enabled and the six RunOn flags below are independent, so one rule can be set for
        /// several inbound, outbound and lite-account points.
        /// </summary>
        public bool Enabled { get; set; }
        public bool RunOnInboundStart { get; set; }
        public bool RunOnInboundEnd { get; set; }
        public bool RunOnOutboundStart { get; set; }
        public bool RunOnOutboundEnd { get; set; }
        
        public bool RunOnLiteAccountInboundStart { get; set; }
        public bool RunOnLiteAccountInboundEnd { get; set; }
    }
}
