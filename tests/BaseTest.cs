using System;
using System.IO;
using RepGestionBase;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace norteRo.Tests
{
    /// <summary>
    /// Each test starts on the empty tables of the database that the README's test command creates, without logs.
    /// </summary>
    public abstract class BaseTest : IDisposable
    {
        protected readonly ContexteReplicateur Ctx = new ContexteReplicateur { IsTLR = true };

        protected BaseTest()
        {
            Exec((string)Ctx.SQLReader("SELECT 'TRUNCATE ' || string_agg(tablename, ', ') || ' RESTART IDENTITY' FROM pg_tables WHERE schemaname = 'public'"));
            if (Directory.Exists("logs"))
                Directory.Delete("logs", true);
        }

        protected void Exec(string sql) => Ctx.SQLReader(sql);

        protected decimal Valeur(string sql) => Convert.ToDecimal(Ctx.SQLReader(sql));

        protected static string Log(string nom) => File.ReadAllText(Path.Combine("logs", nom + ".log"));

        /// <summary>
        /// Runs the example host with args; returns its exit code and what it printed.
        /// </summary>
        protected static (int code, string sortie) Hote(params string[] args)
        {
            TextWriter console = Console.Out;
            StringWriter sortie = new StringWriter();
            Console.SetOut(sortie);
            try
            {
                return (Program.Main(args), sortie.ToString());
            }
            finally
            {
                Console.SetOut(console);
            }
        }

        public void Dispose() => Ctx.Dispose();
    }
}
