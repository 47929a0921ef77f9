/*
 * Record of one rule run, linked by RuleId and optionally to a transacted message, with a batch
 * id, sequence number, start and optional finish times and a duration.
 */
using System;

namespace ELTENOR.Database.Client.Entities
{
    public class RuleExecution
    {
        public int Id { get; set; }
        public int RuleId { get; set; }
        public int? TransactedMessageId { get; set; }
        public string BatchId { get; set; }
        [Attributes.Sensitive()]
        public string Runtime {get; set;}
        public int SequenceNumber {get; set;}
        public DateTime StartedAt {get; set;}
        public DateTime? FinishedAt {get; set;}
        public int? Duration { get; set; }
        public bool Success { get; set; }
        public bool AbortTransfer { get; set; }
        [Attributes.Sensitive()]
        public string InputData { get; set; }
        [Attributes.Sensitive()]
        public string ErrorMessage { get; set; }
        [Attributes.Sensitive()]
        public string Details { get; set; }
        /// <summary>
        /// Kept apart from Success; ExecutionError beside it is nullable and Sensitive.
        /// </summary>
        public bool ExecutionSuccessful { get; set; }
        [Attributes.Sensitive()]
        public string? ExecutionError { get; set; }
        /// <summary>
        /// IsTest marks test runs; TestsPassed and TestsFailed are nullable Sensitive text.
        /// </summary>
        public bool IsTest { get; set; }
        [Attributes.Sensitive()]
        public string? TestsPassed { get; set; }
        [Attributes.Sensitive()]
        public string? TestsFailed { get; set; }
    }
}
