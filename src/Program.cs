using System;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;

namespace blabels
{
    public class Program
    {
        public static void Main(string[] args)
        {
            // The controllers read and write their files in AppContext.BaseDirectory, so the
            // settings are loaded from there too.
            Host.CreateDefaultBuilder(args)
                .UseContentRoot(AppContext.BaseDirectory)
                .ConfigureWebHostDefaults(webBuilder => webBuilder.UseStartup<Startup>())
                .Build()
                .Run();
        }
    }
}
