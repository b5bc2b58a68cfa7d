// Stands in for the EFCore.BulkExtensions package, which no registry here serves. It holds only
// the BulkInsert that blabels calls, and hands the work on to EF Core: add the entities, save them.
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;

namespace EFCore.BulkExtensions
{
    public static class DbContextBulkExtensions
    {
        public static void BulkInsert<T>(this DbContext context, IList<T> entities) where T : class
        {
            context.Set<T>().AddRange(entities);
            context.SaveChanges();
        }
    }
}
