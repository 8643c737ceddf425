/*
 * Runs the defective-stock task twice through the example host on two stores. The first run must
 * write one exit slip per store, price each line at the article's pamp and clear the defective
 * stock. The second run must find nothing to do.
 */
using Xunit;

namespace norteRo.Tests
{
    public class DefectueuxTests : BaseTest
    {
        [Fact]
        public void HostRunMakesOneExitSlipPerStoreThenNone()
        {
            // Store 1 holds defective counts 1 and 2, and store 2 holds 3 and 0; the article with
            // 0 gets no line.
            Exec("INSERT INTO magasin VALUES (1, 101), (2, 102); " +
                "INSERT INTO article (no_magasin, pamp, stock, stock_defectueux) VALUES (1, 7, 5, 1), (1, 9, 6, 2), (2, 8, 9, 3), (2, 8, 9, 0);");

            var (code, sortie) = Hote("TacheCronGDefectueux");

            Assert.Equal(0, code);
            Assert.Contains("<p>Bon de sortie 1 (mag : 101) : 2 ligne(s), 3 article(s) sorti(s)</p>", sortie);
            Assert.Contains("<p>Bon de sortie 2 (mag : 102) : 1 ligne(s), 3 article(s) sorti(s)</p>", sortie);
            Assert.Equal("1 136 2,2 136 1", Ctx.SQLReader("SELECT string_agg(no_magasin || ' ' || flag_type || ' ' || (SELECT count(*) FROM ligmvt l WHERE l.no_entmvt = e.no_entmvt), ',' ORDER BY no_entmvt) FROM entmvt e WHERE date_ent = CURRENT_DATE AND NOT annulation"));
            Assert.Equal("1 -1 7,2 -2 9,3 -3 8", Ctx.SQLReader("SELECT string_agg(no_article || ' ' || qt_liv || ' ' || pa, ',' ORDER BY no_article) FROM detmvt JOIN ligmvt USING(no_ligmvt) WHERE t_flag_type = 136 AND t_maj = 2"));
            // Stocks 5, 6 and 9 lose 1, 2 and 3, and the fourth article keeps its 9.
            Assert.Equal("4 0,4 0,6 0,9 0", Ctx.SQLReader("SELECT string_agg(stock || ' ' || stock_defectueux, ',' ORDER BY no_article) FROM article"));

            sortie = Hote("TacheCronGDefectueux").sortie;

            Assert.Contains("Aucun bon de sortie n'a été généré", sortie);
            Assert.Equal(2m, Valeur("SELECT count(*) FROM entmvt"));
        }
    }
}
