/*
 * Outcome of a rule: success flag, transfer-abort flag, error message and extra details.
 */
namespace ELTENOR.RulesEngine
{
    public class RuleReturn
    {
        public bool Success { get; set; }

        public bool AbortTransfer { get; set; }

        public string ErrorMessage { get; set; }

        public string Details { get; set; }
    }
}
