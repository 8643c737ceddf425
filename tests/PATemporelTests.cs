/*
 * Checks the recalculation of weighted average prices over time, both through the example host,
 * which writes the PA-Temp log, and by calling MetierPATemporel.ReCalCul directly. SQL helpers
 * build stock movements, a sale and transfers between two stores, with dates counted back from
 * today. Each case then reads back the prices left on articles, sale lines and transfer lines. The
 * cases cover deferred exits, the fiscal year end, invoiced transfers and runs that must change
 * nothing.
 */
using System.IO;
using norteRo.Utilitaire;
using Xunit;

namespace norteRo.Tests
{
    public class PATemporelTests : BaseTest
    {
        // Store 101 with article 1 (stock 15), store 102 with article 2 of the same model and size; fiscal
        // year end in December. Dates are days before today, so that they fall after the reference year end.
        private const string Articles =
            "INSERT INTO societe VALUES ('2025-12-31', 0); INSERT INTO magasin VALUES (1, 101), (2, 102); " +
            "INSERT INTO modele (no_modele, code_modele) VALUES (1, 'chem01'); INSERT INTO critmod VALUES (1, 1); INSERT INTO libtaille VALUES (1, 'M'); " +
            "INSERT INTO article (no_article, no_magasin, no_critmod, no_libtaille, pa, pamp, pa_hc, stock) VALUES (1, 1, 1, 1, 20, 10, 0, 15), (2, 2, 1, 1, 0, 0, 0, 4);";

        /// <summary>
        /// A movement line of article 1 (entry when qte > 0 and flag 1, exit when flag 136), jours days ago.
        /// </summary>
        private static string Mouvement(int no, int jours, decimal pa, int qte, int flag = 1) =>
            $"INSERT INTO entmvt (no_entmvt, no_magasin, code_ent, date_ent, flag_type, annulation, t_lastmodif, quarantaine) VALUES ({no}, 1, {no}, CURRENT_DATE - {jours}, {flag}, false, now(), 0); " +
            $"INSERT INTO ligmvt VALUES ({no}, {no}); " +
            $"INSERT INTO detmvt VALUES ({no}, {no}, 1, {pa}, 0, {qte}, {flag}, 2, CURRENT_DATE - {jours}, now());";

        private static string Vente(int jours, int qte) =>
            $"INSERT INTO entvte VALUES (1, 1, CURRENT_DATE - {jours}, 3); INSERT INTO ligvte VALUES (1, 1, 0); " +
            $"INSERT INTO detvte VALUES (1, 1, 1, 0, {qte}, 2, CURRENT_DATE - {jours}, now());";

        [Fact]
        public void HostRunSetsWeightedAverageAndRewritesSale()
        {
            // Entries of 10 at 10 and 10 at 20 give a pamp of (100 + 200) / 20 = 15, which the
            // later sale of 5 must take as well.
            Exec(Articles + Mouvement(1, 30, 10, 10) + Mouvement(2, 20, 20, 10) + Vente(10, 5));

            var (code, sortie) = Hote("TacheCronPATemporel");

            Assert.Equal(0, code);
            Assert.Contains(Path.GetFullPath(Path.Combine("logs", "PA-Temp.log")), sortie);
            Assert.Equal(15m, Valeur("SELECT pamp FROM article WHERE no_article = 1"));
            Assert.Equal(15m, Valeur("SELECT pamp FROM detvte"));
            Assert.Contains("[Vente] 1", Log("PA-Temp"));
            Assert.Contains("PAMP Fixé à 15.0000 (mag : 101) à la place de 10.0000", Log("PA-Temp"));
            Assert.Contains("1 modification(s)", Log("PA-Temp"));

            Hote("TacheCronPATemporel");
            // The log file is appended to, so the part after the second "Boucle 1" belongs to the
            // second run, which must find nothing left to change.
            Assert.Contains("INFO 0 modification(s)", Log("PA-Temp").Split("Boucle 1")[2]);
        }

        [Fact]
        public void DeferredExitIsPricedWhenStockArrives()
        {
            Exec(Articles + Mouvement(1, 40, 0, -3, 136) + Mouvement(2, 30, 10, 10) + Mouvement(3, 20, 20, 10));

            new MetierPATemporel().ReCalCul(Ctx, new ParametrePATemporel());

            // The exit of 3 comes before any stock and takes the price 10 of the first entry,
            // leaving 7 at 10. The entry of 10 at 20 then gives (70 + 200) / 17 = 15.8824.
            Assert.Equal(10m, Valeur("SELECT pa FROM detmvt WHERE no_detmvt = 1"));
            Assert.Equal(15.8824m, Valeur("SELECT pamp FROM article WHERE no_article = 1"));
        }

        [Fact]
        public void LinesBeforeYearEndChangeOnlyWithModifFinExercice()
        {
            // The sale 690 days back follows only the entry of 10 at 10; its pamp stays 0 in a
            // default run and becomes 10 once modifFinExercice is set.
            Exec(Articles + Mouvement(1, 700, 10, 10) + Vente(690, 5) + Mouvement(2, 20, 20, 10));

            new MetierPATemporel().ReCalCul(Ctx, new ParametrePATemporel());
            Assert.Equal(0m, Valeur("SELECT pamp FROM detvte"));

            new MetierPATemporel().ReCalCul(Ctx, new ParametrePATemporel { modifFinExercice = true });
            Assert.Equal(10m, Valeur("SELECT pamp FROM detvte"));
        }

        /// <summary>
        /// Transfer 1 (coefficient 1.2), jours1 days ago, and transfer 2 (invoiced), jours2 days ago, each of 2
        /// articles from store 101 to store 102.
        /// </summary>
        private static string Transferts(int jours1, int jours2) =>
            "INSERT INTO collection VALUES (1, 'ete'); INSERT INTO mvtent VALUES (1, 0, now(), 0), (2, 0, now(), 0); " +
            $"INSERT INTO mvtmagasin VALUES (1, 1, 1, 2, 1, 11, 64, 0, CURRENT_DATE - {jours1}, 0, 1.2, false), (2, 1, 2, 1, 1, 11, 128, 0, CURRENT_DATE - {jours1}, 0, 1.2, false), " +
            $"(3, 2, 1, 2, 1, 12, 64, 0, CURRENT_DATE - {jours2}, 0, 1, false), (4, 2, 2, 1, 1, 12, 128, 0, CURRENT_DATE - {jours2}, 0, 1, false); " +
            "INSERT INTO mvtlig VALUES (1, 1, 1), (2, 2, 1), (3, 3, 1), (4, 4, 1); " +
            $"INSERT INTO mvtdet VALUES (1, 1, 1, 0, 0, 0, 2, -1, 0, 64, 0, 2, CURRENT_DATE - {jours1}, now()), (2, 2, 2, 0, 0, 0, 2, 1, 0, 128, 0, 2, CURRENT_DATE - {jours1}, now()), " +
            $"(3, 3, 1, 9, 9, 9, 2, -1, 0, 64, 0, 2, CURRENT_DATE - {jours2}, now()), (4, 4, 2, 9, 9, 9, 2, 1, 0, 128, 0, 2, CURRENT_DATE - {jours2}, now()); " +
            "INSERT INTO facture VALUES (1, false, now(), 0); INSERT INTO mvtmagasinfacture VALUES (1, 3, 1);";

        /// <summary>
        /// Runs the task through the example host with reclaculTransfertFull; returns its exit code.
        /// </summary>
        private static int HoteTransfertFull()
        {
            // The root element matches the ParametrePATemporel type that XmlSerializer reads when
            // the host receives this file as its second argument.
            string xml = Path.GetTempFileName();
            File.WriteAllText(xml, "<ParametrePATemporel><reclaculTransfertFull>true</reclaculTransfertFull></ParametrePATemporel>");
            return Hote("TacheCronPATemporel", xml).code;
        }

        [Fact]
        public void FullTransferRecalculationRewritesPairedLineButNotInvoicedTransfer()
        {
            Exec(Articles + Mouvement(1, 30, 10, 10) + Mouvement(2, 25, 20, 10) + Transferts(20, 10));

            Assert.Equal(0, HoteTransfertFull());

            // The two entries make the pamp 15, so transfer 1 leaves store 101 at 15 with a pvht
            // of 15 × 1.2 = 18.0, which the paired line in store 102 takes as its paht.
            Assert.Equal("15 15 18.0", Ctx.SQLReader("SELECT paht || ' ' || pcf || ' ' || pvht FROM mvtdet WHERE no_mvtdet = 1"));
            Assert.Equal("18.0 15", Ctx.SQLReader("SELECT paht || ' ' || pcf FROM mvtdet WHERE no_mvtdet = 2"));
            // Transfer 2 is linked to an invoice, so its two lines keep their three 9s, 6 × 9 in
            // all, and the log names it by its code 12 and its collection.
            Assert.Equal(6 * 9m, Valeur("SELECT sum(paht + pcf + pvht) FROM mvtdet WHERE no_mvtdet IN (3, 4)"));
            // 13.5 equals (2 × 18 + 2 × 9) / 4.
            Assert.Equal(13.5m, Valeur("SELECT pamp FROM article WHERE no_article = 2"));
            Assert.Contains("Il n'est pas possible de changer les bons déjà facturés : 12 ETE", Log("PA-Temp"));
        }

        [Fact]
        public void TransfersDeferredForLackOfStockKeepTheirPairedLineAndInvoice()
        {
            // Both transfers leave store 101 before its first entry, which then releases them.
            Exec(Articles + Transferts(40, 35) + Mouvement(1, 30, 10, 10));

            Assert.Equal(0, HoteTransfertFull());

            // Both transfers wait for the entry of 10 at 10. Transfer 1 then gets 10 and a pvht of
            // 10 × 1.2 = 12.0, carried to its paired line, while the invoiced transfer keeps its
            // 9s.
            Assert.Equal("10 10 12.0", Ctx.SQLReader("SELECT paht || ' ' || pcf || ' ' || pvht FROM mvtdet WHERE no_mvtdet = 1"));
            Assert.Equal("12.0 10", Ctx.SQLReader("SELECT paht || ' ' || pcf FROM mvtdet WHERE no_mvtdet = 2"));
            Assert.Equal(6 * 9m, Valeur("SELECT sum(paht + pcf + pvht) FROM mvtdet WHERE no_mvtdet IN (3, 4)"));
            Assert.Contains("Il n'est pas possible de changer les bons déjà facturés : 12 ETE", Log("PA-Temp"));
        }

        [Fact]
        public void RunWithoutModifiedArticleChangesNothing()
        {
            Exec(Articles);

            // With no movement or sale, the run reports 0 changes and the pamp keeps its inserted
            // 10.
            Assert.Equal(0, new MetierPATemporel().ReCalCul(Ctx, new ParametrePATemporel()));
            Assert.Equal(10m, Valeur("SELECT pamp FROM article WHERE no_article = 1"));
        }

        [Fact]
        public void NothingChangesOutsideHeadOffice()
        {
            Exec(Articles + Mouvement(1, 30, 10, 10) + Vente(10, 5));
            // With IsTLR false, an entry and a sale that would change prices at head office must
            // leave the pamp at 10 and the count at 0.
            Ctx.IsTLR = false;

            Assert.Equal(0, new MetierPATemporel().ReCalCul(Ctx, new ParametrePATemporel()));
            Assert.Equal(10m, Valeur("SELECT pamp FROM article WHERE no_article = 1"));
        }
    }
}
