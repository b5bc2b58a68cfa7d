using blabels.Model;
using Microsoft.EntityFrameworkCore;

namespace blabels.Db
{
    public class MyDbContext : DbContext
    {
        public DbSet<Label> Labels { get; set; }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // Without pooling the last connection closes with the context, and SQLite then moves
            // the WAL into labels.db, which the caller reads back right after.
            optionsBuilder.UseSqlite("Data Source=labels.db;Pooling=False");
        }
    }
}
