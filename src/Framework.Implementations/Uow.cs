namespace Framework.Implementations
{
    /// <summary>Makes the repositories of the entity types (each a table of the store).</summary>
    public class RepositoryFactories
    {
    }

    /// <summary>Gives the repositories that the factories make.</summary>
    public class RepositoryProvider
    {
        public RepositoryProvider(RepositoryFactories factories)
        {
            Factories = factories;
        }

        public RepositoryFactories Factories { get; }
    }

    /// <summary>The unit of work of one request over the repositories.</summary>
    public class Uow
    {
        public Uow(RepositoryProvider repositoryProvider)
        {
            RepositoryProvider = repositoryProvider;
        }

        public RepositoryProvider RepositoryProvider { get; }
    }
}
