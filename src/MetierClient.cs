using norteRo.Metier.Mouvement;
using RepGestionBase;

namespace norteRo.Metier.Client
{
    public class MetierSolde
    {
        /// <summary>
        /// Deletes a sale (soldeentete) with its lines.
        /// </summary>
        public static void MasseDelete(ContexteMetier ContexteMetier, long no_soldeentete)
            => MetierMvt.MasseDelete(ContexteMetier, "soldeentete", no_soldeentete, ("soldeligne", ""));
    }

    public class MetierMailing
    {
        /// <summary>
        /// Deletes a mailing with its lines.
        /// </summary>
        public static void MasseDelete(ContexteMetier ContexteMetier, long no_mailing)
            => MetierMvt.MasseDelete(ContexteMetier, "mailing", no_mailing, ("mailinglig", ""));
    }
}

namespace norteRo.Utilitaire.Inventaires
{
    public class MetierInventaire
    {
        /// <summary>
        /// Deletes an inventory with its lines.
        /// </summary>
        public static void MasseDelete(ContexteMetier ContexteMetier, long no_invent)
            => MetierMvt.MasseDelete(ContexteMetier, "invent", no_invent, ("inventlig", ""));
    }
}
