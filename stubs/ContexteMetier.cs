// Stand-in for the maker's framework: the business context, on PostgreSQL through Npgsql. Its
// SendToReplicateur stands in for the replication server and applies each instruction to this database.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Npgsql;
using RepCommon.Constantes;
using RepCommon.Language;
using RepGestionBase.Replication;
using TemplateObjet.ProgressTraitment;

namespace RepGestionBase
{
    public class ContexteMetier : IDisposable
    {
        private readonly string _Connexion;
        private readonly NpgsqlConnection _Con;

        /// <summary>
        /// True on the head-office host; set by the host.
        /// </summary>
        public bool IsTLR { get; set; }
        public Log Logs { get; internal set; } = new Log("norteRo");
        public ParametresUtilisateur UserParams { get; } = new ParametresUtilisateur();

        /// <summary>
        /// Without a connection string, the setting NORTERO_CONNEXION, else the local PostgreSQL of the README.
        /// </summary>
        public ContexteMetier(string connexion = null)
        {
            _Connexion = connexion ?? Environment.GetEnvironmentVariable("NORTERO_CONNEXION")
                ?? "Host=127.0.0.1;Port=5432;Database=nortero;Username=nortero;Password=nortero";
            _Con = new NpgsqlConnection(_Connexion);
            _Con.Open();
        }

        public ContexteMetier GetNewConnexion() => new ContexteMetier(_Connexion) { IsTLR = IsTLR };

        public void Dispose() => _Con.Dispose();

        private void Lire(string sql, object[] valeurs, Action<DonneesSQL> ligne)
        {
            using NpgsqlCommand cmd = new NpgsqlCommand(sql, _Con);
            foreach (object valeur in valeurs)
                cmd.Parameters.Add(new NpgsqlParameter { Value = valeur ?? DBNull.Value });
            using NpgsqlDataReader reader = cmd.ExecuteReader();
            DonneesSQL data = new DonneesSQL(reader);
            while (reader.Read())
                ligne(data);
        }

        /// <summary>
        /// Runs the query and calls ligne once a row.
        /// </summary>
        public void SQLReader(string sql, Action<DonneesSQL> ligne) => Lire(sql, Array.Empty<object>(), ligne);

        /// <summary>
        /// Runs the statement, values given as parameters $1, $2…, and returns the first column of the first
        /// row (null for none or NULL).
        /// </summary>
        public object SQLReader(string sql, params object[] valeurs)
        {
            object resultat = null;
            bool premiere = true;
            Lire(sql, valeurs, data =>
            {
                if (premiere && !data.Reader.IsDBNull(0))
                    resultat = data.Reader.GetValue(0);
                premiere = false;
            });
            return resultat;
        }

        public List<long> SqlQueryListInt64(string sql, params object[] valeurs)
        {
            List<long> liste = new List<long>();
            Lire(sql, valeurs, data => liste.Add(data.DataReader.GetInt64(0)));
            return liste;
        }

        /// <summary>
        /// Until the switch is disposed, Logs writes to the log named nom. The stand-in writes every log
        /// alike, whatever the flags.
        /// </summary>
        public LogSwitch UseLog(string nom, bool actif, bool reprise = false) => new LogSwitch(this, new Log(nom));

        public void SendToReplicateur(Instructions instructions, RepPriorities priorite, JobTypes job)
            => SendToReplicateur(0, instructions, priorite, job);

        /// <summary>
        /// The stand-in has one database: it applies every instruction here, whatever the batch size and stores.
        /// </summary>
        public void SendToReplicateur(int taille, Instructions instructions, RepPriorities priorite, JobTypes job, string[] magasins = null)
        {
            foreach (Instruction instruction in instructions)
                SendToReplicateur(instruction, priorite, job);
        }

        public void SendToReplicateur(Instruction instruction, RepPriorities priorite, JobTypes job)
            => SQLReader(instruction.Sql, instruction.Valeurs);
    }

    /// <summary>
    /// One row of a reader; DataReader reads a NULL as the type's default ("" for text).
    /// </summary>
    public class DonneesSQL
    {
        internal readonly NpgsqlDataReader Reader;
        internal DonneesSQL(NpgsqlDataReader reader) => Reader = reader;
        public DonneesSQL DataReader => this;

        public int GetOrdinal(string nom) => Reader.GetOrdinal(nom);
        public int GetInt32(int i) => Reader.IsDBNull(i) ? 0 : Convert.ToInt32(Reader.GetValue(i));
        public long GetInt64(int i) => Reader.IsDBNull(i) ? 0 : Convert.ToInt64(Reader.GetValue(i));
        public decimal GetDecimal(int i) => Reader.IsDBNull(i) ? 0 : Convert.ToDecimal(Reader.GetValue(i));
        public bool GetBoolean(int i) => !Reader.IsDBNull(i) && Reader.GetBoolean(i);
        public DateTime GetDateTime(int i) => Reader.IsDBNull(i) ? default : Reader.GetDateTime(i);
        public string GetString(int i) => Reader.IsDBNull(i) ? "" : Convert.ToString(Reader.GetValue(i), CultureInfo.InvariantCulture);
    }

    public class ParametresUtilisateur
    {
        public LocalComportement LocalComportement { get; } = new LocalComportement();
    }

    /// <summary>
    /// A log written to the file nom.log in the folder of the setting NORTERO_LOGS (else ./logs).
    /// </summary>
    public class Log
    {
        public string Fichier { get; }

        public Log(string nom)
        {
            string dossier = Path.GetFullPath(Environment.GetEnvironmentVariable("NORTERO_LOGS") ?? "logs");
            Directory.CreateDirectory(dossier);
            Fichier = Path.Combine(dossier, nom + ".log");
        }

        /// <summary>
        /// Without arguments the text is written as it is.
        /// </summary>
        public void Info(string format, params object[] args) => Ecrire("INFO", args.Length == 0 ? format : string.Format(format, args));
        public void Warning(string message) => Ecrire("WARNING", message);
        public void Warning(Exception ex) => Ecrire("WARNING", ex.ToString());

        private void Ecrire(string niveau, string texte)
            => File.AppendAllText(Fichier, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {niveau} {texte}{Environment.NewLine}");
    }
}

namespace TemplateObjet
{
    /// <summary>
    /// Marks a scheduled task for the host, which finds it by this attribute.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class CSToXamlTypeDiscoveredAttribute : Attribute
    {
        public string Guid { get; }
        public CSToXamlTypeDiscoveredAttribute(string guid, string name, string description) => Guid = guid;
    }
}

namespace TemplateObjet.ProgressTraitment
{
    using RepGestionBase;

    /// <summary>
    /// Stand-in for the maker's framework: gives the context its previous log back when disposed.
    /// </summary>
    public class LogSwitch : IDisposable
    {
        private readonly ContexteMetier _Contexte;
        private readonly Log _Precedent;

        internal LogSwitch(ContexteMetier contexte, Log log)
        {
            _Contexte = contexte;
            _Precedent = contexte.Logs;
            contexte.Logs = log;
        }

        public void Dispose() => _Contexte.Logs = _Precedent;
    }
}
