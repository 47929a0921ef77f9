/*
 * Gives callers one object that holds every repository, all built over a single database context.
 * The container constructor picks the PostgreSQL context if one is registered, and otherwise the
 * SQL Server one. That context is handed to each repository, so everything they stage is saved
 * together by one Complete call. Disposing the unit of work disposes that shared context, which
 * ends the use of every repository it holds.
 */
using ELTENOR.Database.Client;
using System;

namespace ELTENOR.DAL.Client.Interface.Concrete
{
    /// <summary>
    /// Repositories over one shared context; nothing is saved until Complete.
    /// </summary>
    public class UnitOfWork : IUnitOfWork, IDisposable
    {
        /// <summary>
        /// The one context shared by all repositories below; this class owns it and disposes it.
        /// </summary>
        private readonly DatabaseContext _databaseContext;

        /// <summary>
        /// Built by the container, which holds the context of the engine Startup registered.
        /// </summary>
        public UnitOfWork(IServiceProvider serviceProvider)
            : this((DatabaseContext)serviceProvider.GetService(typeof(DatabaseContextPostgres)) ?? (DatabaseContext)serviceProvider.GetService(typeof(DatabaseContextMssql)), serviceProvider)
        {
        }

        /// <summary>
        /// The serviceProvider argument is accepted but not stored or read here.
        /// </summary>
        public UnitOfWork(DatabaseContext databaseContext, IServiceProvider serviceProvider)
        {
            // Kept so that Complete and Dispose act on the same context the repositories were
            // given.
            _databaseContext = databaseContext;
            SettingRepository = new SettingRepository(databaseContext);
            AliasRepository = new AliasRepository(databaseContext);
            KeyRepository = new KeyRepository(databaseContext);
            TransactedMessageRepository = new TransactedMessageRepository(databaseContext);
            StatusRepository = new StatusRepository(databaseContext);
            EndpointRepository = new EndpointRepository(databaseContext);
            AuditLogRepository = new AuditLogRespository(databaseContext);
            QueuedMessageRepository = new QueuedMessageRepository(databaseContext);
            ProfileRepository = new ProfileRepository(databaseContext);
            IndustryRepository = new IndustryRepository(databaseContext);
            RuleRepository = new RuleRepository(databaseContext);
            HealthcheckRepository = new HealthcheckRepository(databaseContext);
            AtlasDelayedCallRepository = new AtlasDelayedCallRepository(databaseContext);
            LiteAccountRepository = new LiteAccountRepository(databaseContext);
            SessionRepository = new SessionRepository(databaseContext);
            UserRepository = new UserRepository(databaseContext);
            BlacklistedIPRepository = new BlacklistedIPRepository(databaseContext);
            FormRepository = new FormRepository(databaseContext);
        }

        /// <summary>
        /// Each property is set once in the constructor and keeps the same repository instance for
        /// the life of this unit of work.
        /// </summary>
        public ISettingRepository SettingRepository { get; }
        public IAliasRepository AliasRepository { get; }
        public IKeyRepository KeyRepository { get; }
        public ITransactedMessageRepository TransactedMessageRepository { get; }
        public IStatusRepository StatusRepository { get; }
        public IEndpointRepository EndpointRepository { get; }
        public IAuditLogRepository AuditLogRepository { get; }
        public IQueuedMessageRepository QueuedMessageRepository { get; }
        public IProfileRepository ProfileRepository { get; }
        public IIndustryRepository IndustryRepository { get; }
        public IRuleRepository RuleRepository { get; }
        public IHealthcheckRepository HealthcheckRepository { get; }
        public IAtlasDelayedCallRepository AtlasDelayedCallRepository { get; }
        public ILiteAccountRepository LiteAccountRepository { get; }
        public ISessionRepository SessionRepository { get; }
        public IUserRepository UserRepository { get; }
        public IBlacklistedIPRepository BlacklistedIPRepository { get; }
        public IFormRepository FormRepository { get; }

        /// <summary>
        /// Returns the number of state entries SaveChanges wrote for everything the repositories
        /// staged since the last save.
        /// </summary>
        public int Complete()
        {
            return _databaseContext.SaveChanges();
        }

        /// <summary>
        /// After this call, every repository above is left holding a disposed context.
        /// </summary>
        public void Dispose()
        {
            _databaseContext.Dispose();
        }
    }
}
