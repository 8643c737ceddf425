/*
 * Defines an empty XML-serializable parameter class and a cron task that builds an HTML message
 * around the adjustment voucher list appended by MetierEntrer.AjustementDefectueux. The greeting,
 * introduction and signature go through LoadPack for translation. On any exception IsError is set
 * and the exception is rethrown, leaving Message unassigned.
 */
using System;
using System.Text;
using RepGestionBase;
using ralrifen_Systeme.Utilitaire;
using RepGestionSQL;
using TemplateObjet;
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
    public class ParametreDefectueux : SerializableXml<ParametreDefectueux>
    { }

    /// <summary>
    /// Tache CRON
    /// </summary>
    [CSToXamlTypeDiscovered("{C4DC7F2E-1158-43EB-9404-1318DD245DA1}", "Génération d'un bon de sortie à partir de stock défectueux", "Réalise du code métier")]
    public class TacheCronGDefectueux : CronTacheWithArgs<ParametreDefectueux>
    {
        #region Methode


        /// <summary>
        /// Execute la tâche cron
        /// </summary>
        /// <param name="ctx"></param>
        protected override void Run(ContexteReplicateur ctx, CronTache.CronTacheRunOutArgs OutArgs)
        {
            // Reset first so that only an exception thrown below marks the run as failed.
            OutArgs.IsError = false;
            try
            {
                System.Text.StringBuilder s = new System.Text.StringBuilder();

                s.AppendLine("<p class=\"hello\">");
                s.AppendLine(LoadPack.Translate("Bonjour,"));
                s.AppendLine("</p>");

                s.AppendLine($"<p>");
                s.AppendLine(LoadPack.StringFormat("Vous recevez ce message car vous êtes marqué comme étant le destinataire d'une tâche automatisée {0} consistant à produire un export de données.", LoadPack.ProductName));
                s.AppendLine("</p>");

                s.AppendLine(LoadPack.Translate("Voici la liste des bons d'ajustements générés"));

                // Receives the same StringBuilder and writes its list between the introduction and
                // the empty paragraph, so its output lands in the middle of the message.
                MetierEntrer.AjustementDefectueux(ctx, s);

                s.AppendLine($"<p>");
                s.AppendLine($"</p>");

                s.AppendLine("<p class=\"sign\">");
                s.AppendLine(LoadPack.Translate("Le robot de tâches automatisées."));
                s.AppendLine("</p>");

                // Message is set only once the whole body is built; an exception earlier leaves it
                // unset.
                OutArgs.Message = s.ToString();
            }
            catch(System.Exception)
            {
                OutArgs.IsError = true;
                throw;
            }
        }
        #endregion
    }
}
