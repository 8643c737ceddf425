/*
 * Cron task that recalculates through MetierPATemporel.ReCalCul, starting from a reference date
 * stored under the key "PATemporel", then saves a new reference of UTC now minus one hour. The
 * loop makes a single pass unless reclaculTransfertFull is true. In that case it repeats until a
 * pass reports zero changes or the same count comes back eleven passes in a row. Messages and the
 * log link are reported through OutArgs.
 */
using System;
using RepGestionBase;
using ralrifen_Systeme.Utilitaire;
using RepGestionSQL;
using TemplateObjet;
using TemplateObjet.API;
using RepCommon.Utilitaire;
using RepCommon;
using RepCommon.Constantes;
using LoadResources;
using norteRo.VariableGlobale;
using norteRo.Metier.Mouvement;

namespace norteRo.Utilitaire
{
    /// <summary>
    /// Classe pour la sérialisation XML et la configuration de la tâche
    /// </summary>
    public class ParametrePATemporel : SerializableXml<ParametrePATemporel>
    {
        /// <summary>
        /// Only reclaculTransfertFull is read in this file; all three flags reach ReCalCul through
        /// _Configuration.
        /// </summary>
        public bool reclaculTransfertFull = false;
        public bool modifFinExercice = false;
        public bool recalculRF = true;
    }

    /// <summary>
    /// Tache CRON
    /// </summary>
    [CSToXamlTypeDiscovered("{1579A9FB-3783-40BD-9F1E-7588D7AD7E19}", "Recalcul du PAM", "Réalise du code métier")]
    public class TacheCronPATemporel : CronTacheWithArgs<ParametrePATemporel>
    {
        #region Methode


        /// <summary>
        /// Execute la tâche cron
        /// </summary>
        /// <param name="ctx"></param>
        protected override void Run(ContexteReplicateur ctx, CronTache.CronTacheRunOutArgs OutArgs)
        {
            OutArgs.IsError = false;
            try
            {
                int boucle = 0;
                using (ctx.UseLog("PA-Temp", true))
                {
                    MetierPATemporel metierpatemporel = new MetierPATemporel();
                    //Ne pas chercher les données des 1h dernières 
                    DateTime maxdate = DateTime.UtcNow.AddHours(-1);
                    int precnv = 0;
                    int nv = 0;
                    int sameNv = 0;
                    // Read once before the loop and never advanced, so every pass is called with
                    // the same dateref.
                    DateTime dateref = CronTache.GetDateRef(ctx, "PATemporel", false);
                    do
                    {
                        ctx.Logs.Info(LoadPack.StringFormat("Boucle {0}", ++boucle));
                        nv = metierpatemporel.ReCalCul(ctx, this._Configuration, dateref);
                        ctx.Logs.Info(LoadPack.StringFormat("{0} modification(s) effectuée(s)", nv));
                        // A pass with no change ends the loop even when reclaculTransfertFull is
                        // true.
                        if (nv == 0)
                            break;
                        if (precnv == nv)
                            sameNv++;
                        else
                            sameNv = 0;

                        precnv = nv;

                        // precnv starts at 0, so the first nonzero count resets sameNv; e.g.
                        // counts 7,7,7… raise sameNv to 10 on the eleventh pass and stop with a
                        // warning.
                        if(sameNv >= 10)
                        {
                            ctx.Logs.Warning(LoadPack.StringFormat("Bouclage infini détecté"));
                            break;
                        }
                    }
                    while (this._Configuration.reclaculTransfertFull);
                    // Saved only after the loop ends normally; if ReCalCul throws, the stored
                    // reference is not moved.
                    CronTache.InserDateRef(ctx, "PATemporel", maxdate); 
                    ctx.Logs.Info(LoadPack.StringFormat("Traitement des calculs du PA terminé"));
                    // Success message carries the link to this run's log, obtained from SUlogInfo
                    // for ctx.Logs.
                    OutArgs.Message = LoadPack.StringFormat("Traitement des calculs du PA ! : " + SUlogInfo.GetUlogInfo(ctx.Logs).GetLien());

                }
                
            }
            catch (System.Exception)
            {
                OutArgs.IsError = true;
                // The message is replaced with an error notice and the log link before the rethrow,
                // so the scheduler reports where to look.
                OutArgs.Message = LoadPack.StringFormat("Traitement des calculs du PA avec des erreurs ! : " + SUlogInfo.GetUlogInfo(ctx.Logs).GetLien());
                throw;
            }

        }
        #endregion
    }
}
