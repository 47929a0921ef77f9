/*
 * Exposes the repository contracts as get-only properties, so a caller can reach settings,
 * aliases, keys, messages, statuses, endpoints, audit logs, profiles, industries, rules,
 * healthchecks, delayed calls and lite accounts through one reference. User and session
 * repositories are not among them.
 */
namespace ELTENOR.DAL.Client.Interface
{
    public interface IRepositoryHub
    {
        ISettingRepository SettingRepository { get; }

        IAliasRepository AliasRepository { get; }

        IKeyRepository KeyRepository { get; }

        ITransactedMessageRepository TransactedMessageRepository { get; }

        IStatusRepository StatusRepository { get; }

        IEndpointRepository EndpointRepository { get; }

        IAuditLogRepository AuditLogRepository { get; }

        IQueuedMessageRepository QueuedMessageRepository { get; }

        IProfileRepository ProfileRepository { get; }

        IIndustryRepository IndustryRepository { get; }

        IRuleRepository RuleRepository { get; }

        IHealthcheckRepository HealthcheckRepository { get; }

        IAtlasDelayedCallRepository AtlasDelayedCallRepository { get; }

        ILiteAccountRepository LiteAccountRepository { get; }
    }
}
