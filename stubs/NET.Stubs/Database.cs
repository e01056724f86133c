// Stand-in for the maker's NET.Extensions.Database and NET.Extensions.Database.SqlServer packages
// (not served by any registry). SQL Server can't run on these machines, so the context is opened
// on SQLite with the configured connection string (e.g. "Data Source=twitter.db").
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace NET.Extensions.Database
{
    public interface IDatabase<TContext> where TContext : DbContext
    {
        IDatabaseTable<T> Table<T>() where T : class;
    }

    public interface IDatabaseTable<T> where T : class
    {
        IQueryable<T> Query { get; }

        /// <summary>
        /// Adds the items and saves them.
        /// </summary>
        Task InsertAsync(IEnumerable<T> items, CancellationToken cancellationToken = default);
    }

    internal class Database<TContext> : IDatabase<TContext> where TContext : DbContext
    {
        private readonly TContext context;

        public Database(TContext context)
        {
            this.context = context;
            // The tables are made from the context's model on first use.
            this.context.Database.EnsureCreated();
        }

        public IDatabaseTable<T> Table<T>() where T : class => new DatabaseTable<T>(this.context);
    }

    internal class DatabaseTable<T>(DbContext context) : IDatabaseTable<T> where T : class
    {
        public IQueryable<T> Query => context.Set<T>();

        public async Task InsertAsync(IEnumerable<T> items, CancellationToken cancellationToken = default)
        {
            await context.Set<T>().AddRangeAsync(items, cancellationToken);
            await context.SaveChangesAsync(cancellationToken);
        }
    }
}

namespace NET.Extensions.Database.SqlServer
{
    public static class ServiceCollectionExtension
    {
        /// <summary>
        /// Registers TContext and IDatabase&lt;TContext&gt;, scoped; the connection string is read
        /// from IOptions&lt;TOption&gt; when the context is resolved.
        /// </summary>
        public static IServiceCollection AddSqlServerContext<TContext, TOption>(this IServiceCollection services, Func<TOption, string> connectionString) where TContext : DbContext where TOption : class
        {
            services.AddDbContext<TContext>((provider, builder) => builder.UseSqlite(connectionString(provider.GetRequiredService<IOptions<TOption>>().Value)));
            services.AddScoped<IDatabase<TContext>, Database<TContext>>();
            return services;
        }
    }
}
