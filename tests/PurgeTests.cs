/*
 * Seeds headers, their line rows and vouchers of varied age and quarantine state, runs the host's
 * purge command, then reads one space-separated summary of what survives. The first test expects
 * old quarantined headers to go with the rows that hang off them, and only old unreturned vouchers
 * to go. The second expects a row in operations to make purge leave everything as it was, yet
 * still exit with code 0.
 */
using Xunit;

namespace norteRo.Tests
{
    public class PurgeTests : BaseTest
    {
        // Per kind of record, an old quarantined one (number 1) and, for some, a young or unquarantined one;
        // multi-row records with their lines; Dotation vouchers old and unreturned (1), returned (2), young (3).
        private const string Donnees =
            "INSERT INTO entech (t_lastmodif, quarantaine) VALUES (now() - interval '2 months', 1), (now() - interval '2 days', 1), (now() - interval '2 months', 0); " +
            "INSERT INTO entmvt (t_lastmodif, quarantaine) VALUES (now() - interval '2 months', 1); " +
            "INSERT INTO entcde (t_lastmodif, quarantaine) VALUES (now() - interval '2 months', 1); " +
            "INSERT INTO facture (t_lastmodif, quarantaine) VALUES (now() - interval '2 months', 1); " +
            "INSERT INTO entmvtbar (t_lastmodif, quarantaine) VALUES (now() - interval '2 months', 1); " +
            "INSERT INTO entprixbar (t_lastmodif, quarantaine) VALUES (now() - interval '2 months', 1); " +
            "INSERT INTO entrecbar (t_lastmodif, quarantaine) VALUES (now() - interval '2 months', 1); " +
            "INSERT INTO enttrabar (t_lastmodif, quarantaine) VALUES (now() - interval '2 months', 1); " +
            "INSERT INTO mvtent (t_lastmodif, quarantaine) VALUES (now() - interval '2 months', 1), (now() - interval '2 days', 1); " +
            "INSERT INTO mvtmagasin (no_mvtent) VALUES (1), (1), (2); INSERT INTO mvtlig (no_mvtmagasin) VALUES (1), (2), (3); " +
            "INSERT INTO mvtdet (no_mvtlig) VALUES (1), (1), (2), (3); INSERT INTO mvtmagasinfacture (no_mvtmagasin, no_facture) VALUES (1, 9), (3, 9); " +
            "INSERT INTO soldeentete (t_lastmodif, quarantaine) VALUES (now() - interval '2 months', 1), (now() - interval '2 months', 0); " +
            "INSERT INTO soldeligne (no_soldeentete) VALUES (1), (1), (2); " +
            "INSERT INTO invent (t_lastmodif, quarantaine) VALUES (now() - interval '2 months', 1); INSERT INTO inventlig (no_invent) VALUES (1), (1); " +
            "INSERT INTO mailing (t_lastmodif, quarantaine) VALUES (now() - interval '2 months', 1); INSERT INTO mailinglig (no_mailing) VALUES (1); " +
            "INSERT INTO bon (date_emis, date_retour, type_bon) VALUES (now() - interval '13 months', NULL, 0), (now() - interval '13 months', now() - interval '1 month', 0), (now() - interval '1 month', NULL, 0);";

        /// <summary>
        /// Each field is a comma list of surviving ids or a sum of counts; concat_ws drops NULLs,
        /// so a list table emptied completely (string_agg gives NULL) loses its field and shifts
        /// every later position, while count sums still print 0.
        /// </summary>
        private const string Restes =
            "SELECT concat_ws(' ', (SELECT string_agg(no_entech::text, ',') FROM entech), " +
            "(SELECT count(*) FROM entmvt) + (SELECT count(*) FROM entcde) + (SELECT count(*) FROM facture) + (SELECT count(*) FROM entmvtbar) + (SELECT count(*) FROM entprixbar) + (SELECT count(*) FROM entrecbar) + (SELECT count(*) FROM enttrabar), " +
            "(SELECT string_agg(no_mvtent::text, ',') FROM mvtent), (SELECT string_agg(no_mvtmagasin::text, ',') FROM mvtmagasin), (SELECT string_agg(no_mvtlig::text, ',') FROM mvtlig), " +
            "(SELECT string_agg(no_mvtdet::text, ',') FROM mvtdet), (SELECT string_agg(no_mvtmagasin::text, ',') FROM mvtmagasinfacture), " +
            "(SELECT string_agg(no_soldeentete::text, ',') FROM soldeentete), (SELECT string_agg(no_soldeentete::text, ',') FROM soldeligne), " +
            "(SELECT count(*) FROM invent) + (SELECT count(*) FROM inventlig) + (SELECT count(*) FROM mailing) + (SELECT count(*) FROM mailinglig), " +
            "(SELECT string_agg(no_bon::text, ',') FROM bon))";

        [Fact]
        public void HostPurgeDeletesOldQuarantinedRecordsWithTheirLines()
        {
            Exec(Donnees);

            Assert.Equal(0, Hote("purge").code);

            // Traced from Donnees: entech keeps 2 and 3; mvtent 1 goes, taking mvtmagasin 1 and 2,
            // then mvtlig 1 and 2, then mvtdet 1 to 3; mvtmagasinfacture keeps the row for
            // mvtmagasin 3; soldeentete 1 and its two lines go; bon 1 is the only voucher removed.
            Assert.Equal("2,3 0 2 3 3 4 3 2 2 0 2,3", Ctx.SQLReader(Restes));
            // The count in this message matches the single voucher dropped from bon.
            Assert.Contains("Suppression de 1 de bons de remise", Log("SUP-BASE"));
        }

        [Fact]
        public void PurgeWaitsForDeferredOperations()
        {
            // The extra operations row is the only difference from the first test's data.
            Exec(Donnees + "INSERT INTO operations VALUES (2);");
            // The summary is taken before purging so the check needs no hardcoded expected string.
            string avant = (string)Ctx.SQLReader(Restes);

            Assert.Equal(0, Hote("purge").code);

            // Equality with the snapshot shows no header, line or voucher was deleted.
            Assert.Equal(avant, Ctx.SQLReader(Restes));
            Assert.Contains("Toutes les opérations en différées ne sont pas traitées", Log("SUP-BASE"));
        }
    }
}
