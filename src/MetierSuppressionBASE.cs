/*
 * Purges old records from a fixed list of tables, but only when ContexteMetier.IsTLR is true and
 * no row of operations has flag 2. Delete runs the tables one after another in a fixed order, each
 * inside its own try/catch, so a failure is logged as a warning and the next table still runs.
 * SupTableUnParUn collects the ids of rows whose date column is at least one month old and whose
 * quarantaine equals 1. It then either sends one replicated delete per id or hands each id to a
 * supplied per-record routine. SupBon runs last and removes Dotation vouchers emitted at least
 * twelve months ago that have no date_retour, in one batch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RepGestionBase;
using RepCommon;
using RepGestionSQL;
using System.Data.SqlClient;
using RepCommon.Constantes;
using RepGestionBase.Replication;
using norteRo.Metier.Mouvement;
using norteRo.Metier.Client;
using norteRo.VariableGlobale;
using norteRo.Utilitaire.Inventaires;

namespace norteRo.Utilitaire
{
    public class MetierSuppressionBASE
    {
        /// <summary>
        /// Returns at once when IsTLR is false; otherwise all work and warnings are logged under
        /// the "SUP-BASE" scope opened below.
        /// </summary>
        public static void Delete(ContexteMetier ContexteMetier)
        {
            if (!ContexteMetier.IsTLR)
                return;
            using (ContexteMetier.UseLog("SUP-BASE", true))
            {
                // If even one operations row has flag = 2, the method returns before any table is
                // touched, so a partial purge never happens in that state.
                if ((bool)ContexteMetier.SQLReader("SELECT Count(*) <> 0 FROM operations WHERE flag = 2"))
                {
                    ContexteMetier.Logs.Info("Toutes les opérations en différées ne sont pas traitées. La suppression des données inutiles en automatique est reporté de 24 h ou au prochain redémarrage");
                    return;
                }
                // An instance is needed only because SupTableUnParUn and SupBon are instance
                // methods; the class holds no fields.
                MetierSuppressionBASE adel = new MetierSuppressionBASE();
                try
                {
                    adel.SupTableUnParUn(ContexteMetier, "entech", "t_lastmodif");
                }
                catch (System.Exception ex)
                {
                    ContexteMetier.Logs.Warning(ex);
                }
                try
                {
                    adel.SupTableUnParUn(ContexteMetier, "entmvt", "t_lastmodif");
                }
                catch (System.Exception ex)
                {
                    ContexteMetier.Logs.Warning(ex);
                }
                try
                {
                    adel.SupTableUnParUn(ContexteMetier, "entcde", "t_lastmodif");
                }
                catch (System.Exception ex)
                {
                    ContexteMetier.Logs.Warning(ex);
                }
                try
                {
                    adel.SupTableUnParUn(ContexteMetier, "facture", "t_lastmodif");
                }
                catch (System.Exception ex)
                {
                    ContexteMetier.Logs.Warning(ex);
                }

                try
                {
                    // Here a delegate is passed, so each mvtent id goes to MetierMvt.MasseDelete
                    // instead of a single-row InstructionDelete on mvtent.
                    adel.SupTableUnParUn(ContexteMetier, "mvtent", "t_lastmodif", no =>
                    {
                        MetierMvt.MasseDelete(ContexteMetier, no);
                    });

                }
                catch (System.Exception ex)
                {
                    ContexteMetier.Logs.Warning(ex);
                }

                try
                {
                    adel.SupTableUnParUn(ContexteMetier, "entmvtbar", "t_lastmodif");
                }
                catch (System.Exception ex)
                {
                    ContexteMetier.Logs.Warning(ex);
                }
                try
                {
                    adel.SupTableUnParUn(ContexteMetier, "entprixbar", "t_lastmodif");
                }
                catch (System.Exception ex)
                {
                    ContexteMetier.Logs.Warning(ex);
                }
                try
                {
                    adel.SupTableUnParUn(ContexteMetier, "entrecbar", "t_lastmodif");
                }
                catch (System.Exception ex)
                {
                    ContexteMetier.Logs.Warning(ex);
                }
                try
                {
                    adel.SupTableUnParUn(ContexteMetier, "enttrabar", "t_lastmodif");
                }
                catch (System.Exception ex)
                {
                    ContexteMetier.Logs.Warning(ex);
                }
                try
                {
                    // soldeentete ids go to MetierSolde.MasseDelete, one call per id.
                    adel.SupTableUnParUn(ContexteMetier, "soldeentete", "t_lastmodif", no =>
                    {
                        MetierSolde.MasseDelete(ContexteMetier, no);
                    });
                }
                catch (System.Exception ex)
                {
                    ContexteMetier.Logs.Warning(ex);
                }
                try
                {
                    // invent ids go to MetierInventaire.MasseDelete, one call per id.
                    adel.SupTableUnParUn(ContexteMetier, "invent", "t_lastmodif", no =>
                    {
                        MetierInventaire.MasseDelete(ContexteMetier, no);
                    });
                }
                catch (System.Exception ex)
                {
                    ContexteMetier.Logs.Warning(ex);
                }
                try
                {
                    // mailing ids go to MetierMailing.MasseDelete, one call per id.
                    adel.SupTableUnParUn(ContexteMetier, "mailing", "t_lastmodif", no =>
                    {
                        MetierMailing.MasseDelete(ContexteMetier, no);
                    });
                }
                catch (System.Exception ex)
                {
                    ContexteMetier.Logs.Warning(ex);
                }

                try
                {
                    // SupBon uses its own twelve-month cutoff and type filter, not the quarantaine
                    // rule above.
                    adel.SupBon(ContexteMetier);
                }
                catch (System.Exception ex)
                {
                    ContexteMetier.Logs.Warning(ex);
                }
            }
        }

        /// <summary>
        /// Signature of the per-id routine that SupTableUnParUn calls in place of its default
        /// single-row delete.
        /// </summary>
        private delegate void SupMultiligne(long no);
        /// <summary>
        /// The id column is always named no_ followed by the table name, e.g. no_entech for entech,
        /// and refdatetable names the date column compared against the cutoff.
        /// </summary>
        private void SupTableUnParUn(ContexteMetier ContexteMetier, string table, string refdatetable, SupMultiligne supmultiligne = null)
        {
            // All ids are read into this list first and are only deleted after the query callback
            // has finished.
            List<long> liste = new List<long>();
            // Cutoff is now minus one month, e.g. a run on 15 March keeps only rows dated on or
            // before 15 February, and then only those with quarantaine = 1.
            ContexteMetier.SQLReader($"SELECT no_{table} FROM {table} WHERE {refdatetable} <= '{StringSQL.FormatSQLDate(DateTime.Now.AddMonths(-1))}' and quarantaine = 1", data =>
            {
                liste.Add(data.DataReader.GetInt64(0));
            });
            foreach (long no in liste)
            {
                if (supmultiligne == null)
                {
                    // Default path: each id becomes its own Instructions batch and its own
                    // SendToReplicateur call at low priority.
                    InstructionDelete inst = new InstructionDelete(table, no.ToString());
                    inst.Erreur = false;
                    Instructions instructions = new Instructions();
                    instructions.Add(inst);
                    ContexteMetier.SendToReplicateur(instructions, RepPriorities.low, JobTypes.globalLevelOperationsSetImmediate);
                }
                else
                {
                    // A failing per-id routine is logged and the loop moves on to the next id,
                    // whereas an exception from SendToReplicateur in the default path leaves the
                    // loop and skips the remaining ids of that table.
                    try
                    {
                        supmultiligne(no);
                    }
                    catch (System.Exception ex)
                    {
                        ContexteMetier.Logs.Warning(ex);
                    }

                }
            }

        }

        private void SupBon(ContexteMetier ContexteMetier)
        {
            string table = "bon";
            List<long> liste = new List<long>();
            // Cutoff is now minus twelve months; only vouchers of type TypeBon.Dotation with a
            // null date_retour qualify.
            ContexteMetier.SQLReader($"SELECT no_{table} FROM {table} WHERE date_emis <= '{StringSQL.FormatSQLDate(DateTime.Now.AddMonths(-12))}' and date_retour is null and type_bon = {(int)TypeBon.Dotation}", data =>
            {
                liste.Add(data.DataReader.GetInt64(0));
            });
            ContexteMetier.Logs.Info("Suppression de {0} de bons de remise émis depuis le {1:d}", liste.Count, StringSQL.FormatSQLDate(DateTime.Now.AddMonths(-12)));

            // Unlike SupTableUnParUn, all ids go into one Instructions batch sent by a single call
            // that also passes 1000; with no ids an empty batch is still sent.
            Instructions instructions = new Instructions();
            foreach (long no in liste)
            {
                InstructionDelete inst = new InstructionDelete(table, no.ToString());
                inst.Erreur = false;
                instructions.Add(inst);
            }
            ContexteMetier.SendToReplicateur(1000, instructions, RepPriorities.low, JobTypes.globalLevelOperationsSetImmediate);
        }
    }
}
