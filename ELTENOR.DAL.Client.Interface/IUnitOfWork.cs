namespace ELTENOR.DAL.Client.Interface
{
    /// <summary>
    /// The repositories over one database context; Complete saves what they staged.
    /// </summary>
    public interface IUnitOfWork : IRepositoryHub
    {
        ISessionRepository SessionRepository { get; }
        IUserRepository UserRepository { get; }
        IBlacklistedIPRepository BlacklistedIPRepository { get; }
        IFormRepository FormRepository { get; }

        int Complete();
    }
}
