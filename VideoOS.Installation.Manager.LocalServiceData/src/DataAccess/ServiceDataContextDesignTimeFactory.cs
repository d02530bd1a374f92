using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace VideoOS.Installation.Manager.LocalServiceData.DataAccess
{
    /// <summary>
    /// Lets the EF Core tools (dotnet ef migrations) build the context with the SQLite provider.
    /// </summary>
    public class ServiceDataContextDesignTimeFactory : IDesignTimeDbContextFactory<ServiceDataContext>
    {
        public ServiceDataContext CreateDbContext(string[] args)
        {
            var options = new DbContextOptionsBuilder<ServiceDataContext>()
                .UseSqlite("Data Source=ims.db")
                .Options;
            return new ServiceDataContext(options);
        }
    }
}
