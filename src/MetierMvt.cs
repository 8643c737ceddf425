using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using LoadResources;
using RepCommon.Constantes;
using RepGestionBase;
using RepGestionBase.Replication;
using TemplateObjet.API;

namespace norteRo.Metier.Mouvement
{
    /// <summary>
    /// Movements between stores (mvtent, mvtmagasin, mvtlig, mvtdet).
    /// </summary>
    public class MetierMvt
    {
        /// <summary>
        /// How a transfer line's price was entered (mvtdet.manuel).
        /// </summary>
        [Flags]
        public enum SaisiePrix
        {
            Auto = 0,
            FixePc = 1
        }

        public enum PolitiquePrixCession
        {
            Aucune = 0
        }

        /// <summary>
        /// Subtype of a movement (mvtmagasin.soustype, mvtdet.t_soustype).
        /// </summary>
        public enum TypeUniversalMvt
        {
            Aucun = 0,
            EmissionRet = 4202496,
            ReceptionRet = 8396800
        }

        /// <summary>
        /// Deletes a whole movement: its lines, its store parts and their invoice links, then the header.
        /// </summary>
        public static void MasseDelete(ContexteMetier ContexteMetier, long no_mvtent)
        {
            MasseDelete(ContexteMetier, "mvtent", no_mvtent,
                ("mvtdet", "JOIN mvtlig USING(no_mvtlig) JOIN mvtmagasin USING(no_mvtmagasin)"),
                ("mvtlig", "JOIN mvtmagasin USING(no_mvtmagasin)"),
                ("mvtmagasinfacture", "JOIN mvtmagasin USING(no_mvtmagasin)"),
                ("mvtmagasin", ""));
        }

        /// <summary>
        /// Sends to the replicator the delete of every row of each line table (joined up to the header by
        /// jointure), then of the header.
        /// </summary>
        internal static void MasseDelete(ContexteMetier ContexteMetier, string entete, long no, params (string table, string jointure)[] lignes)
        {
            Instructions instructions = new Instructions();
            foreach ((string table, string jointure) in lignes)
                foreach (long noligne in ContexteMetier.SqlQueryListInt64($"SELECT no_{table} FROM {table} {jointure} WHERE no_{entete} = $1", no))
                    instructions.Add(new InstructionDelete(table, noligne.ToString()));
            instructions.Add(new InstructionDelete(entete, no.ToString()));
            ContexteMetier.SendToReplicateur(instructions, RepPriorities.low, JobTypes.globalLevelOperationsSetImmediate);
        }
    }

    /// <summary>
    /// Stock entries and exits (entmvt, ligmvt, detmvt).
    /// </summary>
    public class MetierEntrer
    {
        /// <summary>
        /// For each store with defective stock, one exit slip of its defective articles at their pamp; their
        /// stock is lowered and their defective stock set back to 0. Each slip is described in s.
        /// </summary>
        public static void AjustementDefectueux(ContexteMetier ContexteMetier, StringBuilder s)
        {
            List<(long no_magasin, int code_magasin, long no_article, decimal pamp, int qte)> defectueux = new List<(long, int, long, decimal, int)>();
            ContexteMetier.SQLReader("SELECT no_magasin, code_magasin, no_article, pamp, stock_defectueux FROM article LEFT JOIN magasin USING(no_magasin) WHERE stock_defectueux > 0 ORDER BY no_magasin, no_article", data =>
            {
                defectueux.Add((data.DataReader.GetInt64(0), data.DataReader.GetInt32(1), data.DataReader.GetInt64(2), data.DataReader.GetDecimal(3), data.DataReader.GetInt32(4)));
            });
            if (defectueux.Count == 0)
            {
                s.AppendLine("<p>" + LoadPack.Translate("Aucun bon de sortie n'a été généré : pas de stock défectueux.") + "</p>");
                return;
            }
            foreach (var magasin in defectueux.GroupBy(d => (d.no_magasin, d.code_magasin)))
            {
                long code_ent = (long)ContexteMetier.SQLReader("SELECT COALESCE(MAX(code_ent), 0) + 1 FROM entmvt");
                long no_entmvt = (long)ContexteMetier.SQLReader("INSERT INTO entmvt (no_magasin, code_ent, date_ent, flag_type, annulation, t_lastmodif, quarantaine) VALUES ($1, $2, CURRENT_DATE, $3, false, now(), 0) RETURNING no_entmvt",
                    magasin.Key.no_magasin, code_ent, (int)TypeMvt.SortieDefectueux);
                foreach (var article in magasin)
                {
                    long no_ligmvt = (long)ContexteMetier.SQLReader("INSERT INTO ligmvt (no_entmvt) VALUES ($1) RETURNING no_ligmvt", no_entmvt);
                    ContexteMetier.SQLReader("INSERT INTO detmvt (no_ligmvt, no_article, pa, qt_liv, t_flag_type, t_maj, t_datevaleur, t_lastmodif) VALUES ($1, $2, $3, $4, $5, 2, CURRENT_DATE, now())",
                        no_ligmvt, article.no_article, article.pamp, -article.qte, (int)TypeMvt.SortieDefectueux);
                    ContexteMetier.SQLReader("UPDATE article SET stock = stock - $1, stock_defectueux = 0 WHERE no_article = $2", article.qte, article.no_article);
                }
                s.AppendLine("<p>" + LoadPack.StringFormat("Bon de sortie {0} (mag : {1}) : {2} ligne(s), {3} article(s) sorti(s)",
                    ProcedureFormatage.PCode(null, null, code_ent), magasin.Key.code_magasin, magasin.Count(), magasin.Sum(a => a.qte)) + "</p>");
            }
        }
    }
}
