// The host's part: runs one scheduled task, found by its CSToXamlTypeDiscovered attribute, or the nightly purge,
// on the database of the setting NORTERO_CONNEXION as the head-office host.
using System;
using System.Linq;
using norteRo.Utilitaire;
using RepGestionBase;
using TemplateObjet;

public static class Program
{
    /// <summary>
    /// args: a task's class name or GUID, then its XML configuration file (none: the defaults); or purge.
    /// </summary>
    public static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.Error.WriteLine("usage: Example <class|GUID> [configuration.xml] | purge");
            return 2;
        }
        using ContexteReplicateur ctx = new ContexteReplicateur { IsTLR = true };
        if (args[0] == "purge")
        {
            MetierSuppressionBASE.Delete(ctx);
            return 0;
        }
        Type type = typeof(MetierSuppressionBASE).Assembly.GetTypes().FirstOrDefault(t =>
            t.GetCustomAttributes(typeof(CSToXamlTypeDiscoveredAttribute), false).Cast<CSToXamlTypeDiscoveredAttribute>()
                .Any(a => t.Name == args[0] || a.Guid.Trim('{', '}').Equals(args[0].Trim('{', '}'), StringComparison.OrdinalIgnoreCase)));
        if (type == null)
        {
            Console.Error.WriteLine($"No task {args[0]}");
            return 2;
        }
        CronTache.CronTacheRunOutArgs outArgs = new CronTache.CronTacheRunOutArgs();
        try
        {
            ((CronTache)Activator.CreateInstance(type)).Executer(ctx, outArgs, args.Length > 1 ? args[1] : null);
        }
        catch (Exception ex)
        {
            outArgs.IsError = true;
            Console.Error.WriteLine(ex);
        }
        Console.WriteLine(outArgs.Message);
        return outArgs.IsError ? 1 : 0;
    }
}
