// Stand-in for the maker's framework: the scheduled task base classes and the task configuration in XML.
using System;
using System.IO;
using System.Xml.Serialization;
using RepCommon.Utilitaire;

namespace RepGestionBase
{
    public class ContexteReplicateur : ContexteMetier
    {
        public ContexteReplicateur(string connexion = null) : base(connexion) { }
    }

    public abstract class CronTache
    {
        public class CronTacheRunOutArgs
        {
            public bool IsError;
            public string Message;
        }

        protected abstract void Run(ContexteReplicateur ctx, CronTacheRunOutArgs OutArgs);

        protected virtual void Configurer(string fichierXml) { }

        /// <summary>
        /// The host's entry: reads the XML configuration file when one is given, then runs the task.
        /// </summary>
        public void Executer(ContexteReplicateur ctx, CronTacheRunOutArgs OutArgs, string fichierXml = null)
        {
            if (fichierXml != null)
                Configurer(fichierXml);
            Run(ctx, OutArgs);
        }

        /// <summary>
        /// The date that InserDateRef last stored under code, DateTime.MinValue when none.
        /// </summary>
        public static DateTime GetDateRef(ContexteMetier ctx, string code, bool option)
            => ctx.SQLReader("SELECT date_ref FROM cron_dateref WHERE code = $1", code) as DateTime? ?? DateTime.MinValue;

        public static void InserDateRef(ContexteMetier ctx, string code, DateTime date)
            => ctx.SQLReader("INSERT INTO cron_dateref (code, date_ref) VALUES ($1, $2) ON CONFLICT (code) DO UPDATE SET date_ref = EXCLUDED.date_ref", code, date);
    }

    public abstract class CronTacheWithArgs<T> : CronTache where T : SerializableXml<T>, new()
    {
        protected T _Configuration = new T();

        protected override void Configurer(string fichierXml) => _Configuration = SerializableXml<T>.Charger(fichierXml);
    }
}

namespace RepCommon.Utilitaire
{
    public abstract class SerializableXml<T> where T : SerializableXml<T>
    {
        public static T Charger(string fichierXml)
        {
            using FileStream flux = File.OpenRead(fichierXml);
            return (T)new XmlSerializer(typeof(T)).Deserialize(flux);
        }
    }
}
