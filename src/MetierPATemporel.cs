/*
 * Recalculates article average purchase prices (stored as pamp) by replaying recent stock history,
 * then writes corrected line prices and article averages through the replicator. ReCalCul picks
 * the articles to redo and streams one combined query sorted by article and value date. While
 * streaming it keeps running quantity and value totals: entries add at their own price, and
 * outflows and transfers are priced at the current average by _DefMiseJour. Outflows that exceed
 * the stock on hand wait in a pending list, which _TraiementDetEnplus replays after later entries.
 * Whenever the article changes, SendModification emits and logs the updates for the finished
 * article, sets its average and resets the shared running state.
 */
using RepCommon;
using RepCommon.Language;
using RepGestionBase;
using RepGestionSQL;
using System;
using System.Collections.Generic;
using TemplateObjet;
using TemplateObjet.API;
using TemplateObjet.ProgressTraitment;
using SaisiePrix = norteRo.Metier.Mouvement.MetierMvt.SaisiePrix;
using PolitiquePrixCession = norteRo.Metier.Mouvement.MetierMvt.PolitiquePrixCession;
using TypeUniversalMvt = norteRo.Metier.Mouvement.MetierMvt.TypeUniversalMvt;
using System.Text;
using RepGestionBase.Replication;
using Constantes = RepCommon.Constantes;

namespace norteRo.Utilitaire
{
    /// <summary>
    /// Holds no fields; all running totals are locals of ReCalCul that are passed by ref to the
    /// private helpers.
    /// </summary>
    public class MetierPATemporel
    {
        /// <summary>
        /// Returns the number of price changes counted by SendModification across all articles, or
        /// 0 when the context is not TLR. dateRef selects lines modified since that date; a missing
        /// value, or one earlier than 1980, falls back to the computed fiscal year end.
        /// </summary>
        public int ReCalCul(ContexteMetier ContexteMetier, ParametrePATemporel ParametrePATemporel, DateTime? dateRef = null)
        {
            int cptmodif = 0;
            // Outside TLR nothing is read or written and the count stays 0.
            if (!ContexteMetier.IsTLR)
                return cptmodif;
            // All logging of the run, including the per-article messages from SendModification,
            // happens inside this PA-Temp log switch scope.
            using (LogSwitch LOG = ContexteMetier.UseLog("PA-Temp", true, true))
            {
                //recup date de fin d'exe en cours
                int? moiref = null;
                // Each non-quarantined company contributes the month of its fiscal year end, and a
                // missing date counts as December. The callback keeps one month while all rows
                // agree.
                ContexteMetier.SQLReader("SELECT COALESCE(date_exercice, '2019-12-31'::date) FROM societe WHERE quarantaine = 0",
                    (data) =>
                    {
                        // The first row sets the month; any later row with a different month
                        // forces 12, so mixed companies fall back to December.
                        if (!moiref.HasValue)
                            moiref = data.DataReader.GetDateTime(0).Month;
                        else
                            if (moiref.Value != data.DataReader.GetDateTime(0).Month)
                            moiref = 12;
                    });
                // No company row at all also means December.
                if (!moiref.HasValue)
                    moiref = 12;
                DateTime dt = DateTime.Now;
                // Builds the last day of month moiref in the current year: the first of that
                // month, plus one month, minus one day. For example, month 6 gives the 30th of
                // June and month 12 gives the 31st of December.
                dt = new DateTime(dt.Year, moiref.Value, 1);
                dt = dt.AddMonths(1);
                DateTime dateexercice = dt.AddDays(-1);
                // A year end less than 182 days in the past, or still in the future, is replaced
                // by the previous year's. For example, month 12 computed in March gives a December
                // that is still ahead, so the December of the year before is used.
                if ((DateTime.Now - dateexercice).TotalDays < 182)
                    dateexercice = dateexercice.AddYears(-1);

                List<long> listNoArticleModif = new List<long>();

                // The reference date only widens or narrows which modified lines trigger a
                // recalculation; the fiscal year end still bounds their value dates.
                if (!dateRef.HasValue || dateRef.Value < new DateTime(1980, 1, 1))
                    dateRef = dateexercice;
                ContexteMetier.Logs.Info("Date de référence {0:d}", dateRef);
                ContexteMetier.Logs.Info("Date de fin d'exercice de reférence {0:d}", dateexercice);
                // These options are read later: modifFinExercice by SendModification's date
                // filter, reclaculTransfertFull by its transfer branch.
                ContexteMetier.Logs.Info("Modifier les données antérieures à la date de fin d'exercice : {0}", ParametrePATemporel.modifFinExercice ? "oui" : "non");
                ContexteMetier.Logs.Info("Modifier les bons de transfert récepteur si c'est possible : {0}", ParametrePATemporel.reclaculTransfertFull ? "oui" : "non");
                // Articles to redo: any with a detmvt line (flag type up to 127), a mvtdet line or
                // a sale line that was modified since dateRef and has a value date on or after the
                // fiscal year end. Dates are inlined as SQL literals.
                listNoArticleModif = ContexteMetier.SqlQueryListInt64(string.Format("SELECT no_article FROM detmvt WHERE t_lastmodif >= '{0}' and t_datevaleur is not null and t_datevaleur >= '{1}' and t_flag_type <= 127 UNION SELECT no_article FROM mvtdet WHERE t_lastmodif >= '{0}' and t_datevaleur is not null and t_datevaleur >= '{1}' UNION SELECT no_article FROM detvte WHERE t_lastmodif >= '{0}' and date_vte is not null and date_vte >= '{1}'",
                    StringSQL.FormatSQLDate(dateRef.Value), StringSQL.FormatSQLDate(dateexercice)));
                // [pa] mvt
                // [pcf/pvht] mvt transfert
                // [pa/pc] bon transfert
                StringBuilder sql = new StringBuilder();
                // Every branch of the UNION ALL must yield these 16 columns in this order. The
                // type column tells the reader callback how to treat each row.
                sql.Append("SELECT type, no, paht, qte, datevaleur, keytlr, no_magasin, no_article, pamp, isfacture, no_mvtdetc, coef_pa, manuel , " +
                    " politiqueprixcession, pcf, soustype "+
                    " FROM (");
                // Type -1 is the article itself: its pa as paht, its stock as qte, its pamp and
                // pa_hc. The 1900 value date makes it sort before every movement of the same
                // article.
                sql.AppendFormat("SELECT -1 as type, 0 as no, d.pa as paht, d.stock as qte, '1900-01-01'::date as datevaleur, 0 as keytlr, d.no_magasin, d.no_article, d.pamp as pamp, false as isfacture, 0 as no_mvtdetc , 0 as coef_pa, 0 as manuel, 0 as politiqueprixcession, pa_hc as pcf, 0 as soustype\r\n" +
                    "FROM article as d \r\n" +
                    "WHERE d.no_article IN({0})", StringSQL.GenerationIN(listNoArticleModif));
                // dmvt
                sql.Append(" UNION ALL ");
                // mvt et cli
                sql.AppendFormat("SELECT 0 as type, no_detmvt as no, d.pa as paht, d.qt_liv as qte, e.date_ent as datevaleur, e.keytlr as keytlr, e.no_magasin, d.no_article, 0 as pamp, false as isfacture, 0 as no_mvtdetc , 0 as coef_pa, 0 as manuel, 0 as politiqueprixcession, pa_hc as pcf, 0 as soustype\r\n" +
                    "FROM detmvt as d \r\n" +
                    "LEFT JOIN ligmvt AS l USING(no_ligmvt)\r\n" +
                    "LEFT JOIN entmvt As e USING(no_entmvt)\r\n" +
                    "WHERE d.t_flag_type <= 127 and d.t_maj = 2 and e.annulation = false and d.no_article IN({0})", StringSQL.GenerationIN(listNoArticleModif));
                // die
                sql.Append(" UNION ALL ");
                // Type 1 covers detmvt lines with flag types 128 to 255, except 133 and 134, which
                // form type 2 below.
                sql.AppendFormat("SELECT 1 as type, no_detmvt as no, d.pa as paht, d.qt_liv as qte, e.date_ent as datevaleur, e.keytlr as keytlr, e.no_magasin, d.no_article, 0 as pamp, false as isfacture, 0 as no_mvtdetc , 0 as coef_pa, 0 as manuel, 0 as politiqueprixcession, 0 as pcf, 0 as soustype  \r\n" +
                    "FROM detmvt as d \r\n" +
                    "LEFT JOIN ligmvt AS l USING(no_ligmvt)\r\n" +
                    "LEFT JOIN entmvt As e USING(no_entmvt)\r\n" +
                    "WHERE d.t_flag_type > 127 and d.t_flag_type < 256 and d.t_maj = 2 and e.annulation = false and NOT(t_flag_type >= 133 and t_flag_type <= 134) and d.no_article IN({0})", StringSQL.GenerationIN(listNoArticleModif));
                // reception 
                sql.Append(" UNION ALL ");
                // Type 2 covers detmvt flag types 133 and 134. The reader handles these either as
                // a plain entry or as a repriced line, depending on recalculRF.
                sql.AppendFormat("SELECT 2 as type, no_detmvt as no, d.pa as paht, d.qt_liv as qte, e.date_ent as datevaleur, e.keytlr as keytlr, e.no_magasin, d.no_article, 0 as pamp, false as isfacture, 0 as no_mvtdetc , 0 as coef_pa, 0 as manuel, 0 as politiqueprixcession, 0 as pcf, 0 as soustype\r\n" +
                    "FROM detmvt as d \r\n" +
                    "LEFT JOIN ligmvt AS l USING(no_ligmvt)\r\n" +
                    "LEFT JOIN entmvt As e USING(no_entmvt)\r\n" +
                    "WHERE d.t_flag_type >= 133 and d.t_flag_type <= 134 and d.t_maj = 2 and e.annulation = false and d.no_article IN({0})", StringSQL.GenerationIN(listNoArticleModif));
                // cc
                sql.Append(" UNION ALL ");
                // Type 5 covers sale lines, priced at the pamp stored on the line. Their quantity
                // is positive here and negated in the reader.
                sql.AppendFormat("SELECT 5 as type, no_detvte as no, pamp as paht, d.qt_vte as qte, e.date_vte as datevaleur, l.keytlr as keytlr, e.no_magasin, d.no_article, 0 as pamp, false as isfacture, 0 as no_mvtdetc , 0 as coef_pa, 0 as manuel, 0 as politiqueprixcession, 0 as pcf, 0 as soustype\r\n" +
                    "FROM detvte as d \r\n" +
                    "LEFT JOIN ligvte AS l USING(no_ligvte)\r\n" +
                    "LEFT JOIN entvte As e USING(no_entvte) \r\n" +
                    "WHERE d.maj = 2 and d.no_article IN({0})", StringSQL.GenerationIN(listNoArticleModif));
                sql.Append(" UNION ALL ");
                // Type 4 covers mvtdet lines with typeent 64 or subtype ReceptionRet, with a
                // signed quantity qt_mvt times t_sens. isfacture is true when a non-cancelled
                // invoice is linked. The mm2/l2/a2/d2 joins find the matching line in the linked
                // store's counterpart movement: same entry, stores swapped, typeent 128 or subtype
                // EmissionRet, same critmod, and the article of the same size in that store. That
                // line's id is returned as no_mvtdetc.
                sql.AppendFormat("SELECT 4 as type, d.no_mvtdet as no, d.paht as paht, d.qt_mvt * d.t_sens as qte, e.datevaleur as datevaleur, e.keytlr as keytlr, e.no_magasin, d.no_article, 0 as pamp, (SELECT count(*) FROM mvtmagasinfacture as mf LEFT JOIN facture as f USING(no_facture) WHERE mf.no_mvtmagasin = e.no_mvtmagasin and t_annulation = false) != 0 as isfacture, d2.no_mvtdet as no_mvtdetc, e.coef_pa, d.manuel, me.politiqueprixcession, 0 as pcf,  d.t_soustype as soustype\r\n" +
                    "FROM mvtdet as d \r\n" +
                    "LEFT JOIN article as a USING(no_article)\r\n" +
                    "LEFT JOIN mvtlig AS l USING(no_mvtlig)\r\n" +
                    "LEFT JOIN mvtmagasin As e USING(no_mvtmagasin) \r\n" +
                    "LEFT JOIN mvtent as me USING(no_mvtent)\r\n" +
                    "LEFT JOIN mvtmagasin as mm2 ON(mm2.no_mvtent = e.no_mvtent and mm2.no_magasin = e.no_magasinlien and mm2.no_magasinlien = e.no_magasin and (mm2.typeent = {2} or mm2.soustype = {4}))\r\n" +
                    "LEFT JOIN mvtlig as l2 ON(l2.no_mvtmagasin = mm2.no_mvtmagasin and l2.no_critmod = l.no_critmod)\r\n" +
                    "LEFT JOIN article as a2 ON(a2.no_libtaille = a.no_libtaille and a2.no_magasin = mm2.no_magasin and a2.no_critmod = l2.no_critmod)\r\n" +
                    "LEFT JOIN mvtdet as d2 ON(d2.no_mvtlig = l2.no_mvtlig and d2.no_article = a2.no_article)\r\n" +
                    "WHERE d.t_maj = 2 " +
                    "and e.annulation = false and (e.soustype & 65535) != 65535 and (d.t_typeent = {1} or d.t_soustype = {3}) and d.no_article IN({0})",
                    StringSQL.GenerationIN(listNoArticleModif), 64, 128,
                    (int)TypeUniversalMvt.ReceptionRet,
                    (int)TypeUniversalMvt.EmissionRet);

                // The soustype mask excludes movements whose low 16 bits are all set; the same
                // filter appears in types 4 and 6.
                sql.Append(" UNION ALL ");
                // Type 3 covers mvtdet lines with typeent 128. The reader treats them like type 0
                // entries, at their own paht.
                sql.AppendFormat("SELECT 3 as type, no_mvtdet as no, d.paht as paht, d.qt_mvt * d.t_sens as qte, e.datevaleur as datevaleur, e.keytlr as keytlr, e.no_magasin, d.no_article, 0 as pamp, false as isfacture, 0 as no_mvtdetc , 0 as coef_pa, 0 as manuel , 0 as politiqueprixcession, 0 as pcf, 0 as soustype\r\n" +
                    "FROM mvtdet as d \r\n" +
                    "LEFT JOIN mvtlig AS l USING(no_mvtlig)\r\n" +
                    "LEFT JOIN mvtmagasin As e USING(no_mvtmagasin) \r\n" +
                    "WHERE d.t_maj = 2 and d.t_typeent = {1} and e.annulation = false and (e.soustype & 65535) != 65535 and d.no_article IN({0})", StringSQL.GenerationIN(listNoArticleModif), 128);
                // Type 6 covers mvtdet lines with typeent 192. They carry the invoice flag,
                // coefficient, manual flag and policy like type 4, but no counterpart line (0).
                sql.Append(" UNION ALL ");
                // retour ?
                sql.AppendFormat("SELECT 6 as type, no_mvtdet as no, d.paht as paht, d.qt_mvt * d.t_sens as qte, e.datevaleur as datevaleur, e.keytlr as keytlr, e.no_magasin, d.no_article, 0 as pamp, (SELECT count(*) FROM mvtmagasinfacture as mf LEFT JOIN facture as f USING(no_facture) WHERE mf.no_mvtmagasin = e.no_mvtmagasin and t_annulation = false) != 0 as isfacture, 0 as no_mvtdetc, e.coef_pa, d.manuel, me.politiqueprixcession, 0 as pcf, 0 as soustype  \r\n" +
                    "FROM mvtdet as d \r\n" +
                    "LEFT JOIN mvtlig AS l USING(no_mvtlig)\r\n" +
                    "LEFT JOIN mvtmagasin As e USING(no_mvtmagasin) \r\n" +
                    "LEFT JOIN mvtent as me USING(no_mvtent)\r\n" +
                    "WHERE d.t_maj = 2 and e.annulation = false and (e.soustype & 65535) != 65535 and d.t_typeent = {1} and d.no_article IN({0})", StringSQL.GenerationIN(listNoArticleModif), 192);
                // Within an article, the article row comes first, then movements by value date. On
                // the same day, lower type codes are processed first, so a type 0 entry is counted
                // before a type 5 sale of that date and can give it stock to draw from.
                sql.Append(") as liste ORDER BY no_article, datevaleur, type, keytlr, no");

                // Running state of the current article, shared by ref with the helpers.
                // SendModification resets qtetotal, valeurtotal and dernierpa and empties both
                // lists; pampold, pcf and stock are set again by the next article row.
                long? no_article = null;
                long? no_magasin = null;
                int qtetotal = 0;
                decimal valeurtotal = 0;
                decimal dernierpa = 0;
                decimal pampold = 0;

                // detmodif holds priced lines waiting to be written. detenplus holds outflows that
                // the stock did not yet cover, kept in query order.
                List<Infos> detmodif = new List<Infos>();
                List<Infos> detenplus = new List<Infos>();

                decimal pcf = 0;
                int stock = 0;

                // Invoiced transfer lines that were left unchanged, gathered across all articles
                // and reported once at the end.
                List<long> fac = new List<long>();
              
                using (ContexteMetier con = ContexteMetier.GetNewConnexion())
                {
                    // The combined query is streamed on a separate connection, while the
                    // SendModification calls inside the callback query and send through
                    // ContexteMetier.
                    con.SQLReader(sql.ToString(), (data) =>
                    {
                        int qte = data.DataReader.GetInt32(data.DataReader.GetOrdinal("qte"));
                        int type = data.DataReader.GetInt32(data.DataReader.GetOrdinal("type"));
                        // Zero-quantity movements change neither the totals nor any price, so they
                        // are skipped. The article row is always kept, because it seeds the
                        // article state even at zero stock.
                        if (qte == 0 && type != -1)
                            return;
                        long no_article2 = data.DataReader.GetInt64(data.DataReader.GetOrdinal("no_article"));
                        //MAJ du PAMP si l'article en cours change
                        if (no_article2 != no_article)
                        {
                            // Flushes the previous article before switching. On the very first row
                            // no_article is null, and SendModification returns 0 without touching
                            // the state.
                            cptmodif += SendModification(ContexteMetier, no_article, no_magasin, detenplus, detmodif, ref qtetotal, ref valeurtotal, ref dernierpa, pampold, ParametrePATemporel, dateexercice, stock, fac);
                            no_article = no_article2;
                            // The store is taken from the first row of the article, which is the
                            // article row.
                            no_magasin = data.DataReader.GetInt64(data.DataReader.GetOrdinal("no_magasin"));
                        }
                        decimal paht = data.DataReader.GetDecimal(data.DataReader.GetOrdinal("paht"));
                        long no = data.DataReader.GetInt64(data.DataReader.GetOrdinal("no"));
                        switch (type)
                        {
                            case -1: //article
                                // The article row seeds the last purchase price, old average, pcf
                                // and stock. qtetotal stays 0, so the replay starts from empty
                                // stock rather than current stock.
                                dernierpa = paht;
                                pampold = data.DataReader.GetDecimal(data.DataReader.GetOrdinal("pamp"));
                                pcf = data.DataReader.GetDecimal(data.DataReader.GetOrdinal("pcf"));
                                stock = qte;
                                break;
                            case 0://entree en dmvt
                            case 3://reception
                                {
                                    // Entries add at their own price. For example, 10 units at 12
                                    // on empty totals give a quantity of 10 and a value of 120.
                                    qtetotal += qte;
                                    valeurtotal += qte * paht;
                                    // type is 2 here only after goto case 0 with recalculRF off.
                                    // Such receptions only feed the totals and skip the price and
                                    // replay steps.
                                    if (type != 2) { 
                                    DateTime datevaleur = data.DataReader.GetDateTime(data.DataReader.GetOrdinal("datevaleur"));
                                    // Only type 0 rows carry a pcf; type 3 keeps the previous
                                    // value.
                                    if (type == 0)
                                        pcf = data.DataReader.GetDecimal(data.DataReader.GetOrdinal("pcf"));
                                    // A zero-priced entry keeps the previous last purchase price.
                                    if (paht != 0)
                                        dernierpa = paht;
                                    // The new stock may now cover pending outflows, which are
                                    // replayed in order.
                                    _TraiementDetEnplus(ContexteMetier, detenplus, detmodif, ref qtetotal, ref valeurtotal, ref dernierpa, pcf, datevaleur);
                                    }
                                }
                                break;
                            case 1://entree en client
                            case 4://entree
                            case 6://retour (emission a souvent une facture)
                                {
                                    // newpas receives the average price computed by _DefMiseJour,
                                    // or stays 0 when the line cannot be priced yet.
                                    decimal newpas = 0;
                                    DateTime datevaleur = data.DataReader.GetDateTime(data.DataReader.GetOrdinal("datevaleur"));
                                    long no_mvtdetc = data.DataReader.GetInt64(data.DataReader.GetOrdinal("no_mvtdetc"));
                                    bool isfac = data.DataReader.GetBoolean(data.DataReader.GetOrdinal("isfacture"));
                                    TypeUniversalMvt soustype = (TypeUniversalMvt)data.DataReader.GetInt32(data.DataReader.GetOrdinal("soustype"));
                                    decimal coef_pa = data.DataReader.GetDecimal(data.DataReader.GetOrdinal("coef_pa"));
                                    // The manuel column is read as SaisiePrix flags, which
                                    // SendModification tests for FixePc.
                                    SaisiePrix ps = (SaisiePrix)data.DataReader.GetInt32(data.DataReader.GetOrdinal("manuel"));
                                    PolitiquePrixCession politiqueprixcession = (PolitiquePrixCession)data.DataReader.GetInt32(data.DataReader.GetOrdinal("politiqueprixcession"));
                                    // Prices the line at the current average. For example, with 10
                                    // units worth 100 on hand, an outflow of -4 gets 10 and leaves
                                    // 6 units worth 60; an incoming +5 transfer also gets 10, not
                                    // its own paht.
                                    Infos inf = _DefMiseJour(ContexteMetier, detmodif, qte, paht, no, type, ref qtetotal, ref valeurtotal, ref dernierpa, ref newpas, no_mvtdetc, isfac, coef_pa, ps, politiqueprixcession, pcf, datevaleur, datevaleur, soustype);
                                    // A null result means the outflow exceeded the stock. The line
                                    // waits with NewPA 0, its stored paht as OldPA, and its own
                                    // date as both value date and origin date.
                                    if (inf == null)
                                        detenplus.Add(new Infos(newpas, paht, no, type, qte, no_mvtdetc, isfac, coef_pa, ps, politiqueprixcession, pcf, datevaleur, datevaleur, soustype));
                                    else if (qte > 0)
                                        _TraiementDetEnplus(ContexteMetier, detenplus, detmodif, ref qtetotal, ref valeurtotal, ref dernierpa, pcf, datevaleur);
                                    break;
                                }
                            case 2://reception
                                // With recalculRF on, a reception is repriced like a transfer and
                                // its detmvt pa is rewritten; otherwise it is a plain entry at its
                                // own price.
                                if (ParametrePATemporel.recalculRF)
                                    goto case 1;
                                else
                                    goto case 0;
                            case 5://CC
                                // Sales leave stock, so the quantity becomes negative before
                                // pricing. type stays 5, so SendModification updates the sale's
                                // pamp.
                                qte = -qte;
                                goto case 1;
                        }
                    });
                }
                // dernier article
                cptmodif += SendModification(ContexteMetier, no_article, no_magasin, detenplus, detmodif, ref qtetotal, ref valeurtotal, ref dernierpa, pampold, ParametrePATemporel, dateexercice, stock, fac);

                // Lists the invoiced movements that were not repriced as one log line of code,
                // uppercased collection label and subtype name.
                if (fac.Count > 0)
                {
                    string chaine = "Il n'est pas possible de changer les bons déjà facturés : ";
                    ContexteMetier.SQLReader(string.Format("SELECT distinct e.code_ent, col.libelle, e.soustype, e.datevaleur\r\n" +
                        "FROM mvtdet as d\r\n" +
                        "LEFT JOIN mvtlig as l USING(no_mvtlig)\r\n" +
                        "LEFT JOIN mvtmagasin as e USING(no_mvtmagasin)\r\n" +
                        "LEFT JOIN collection as col on(col.no_collection = e.no_collection)\r\n" +
                        "WHERE d.no_mvtdet IN({0})\r\n" +
                        "ORDER BY e.datevaleur, e.code_ent\r\n", StringSQL.GenerationIN(fac)), (data) =>
                    {
                        chaine += string.Format("{0} {1} [{2}], ", ProcedureFormatage.PCode(null, null, data.DataReader.GetInt64(0)),
                                data.DataReader.GetString(1).ToUpper(),
                                ((TypeUniversalMvt)data.DataReader.GetInt32(2)).ToString());
                    });
                    // Drops the trailing ", " left by the last appended entry.
                    ContexteMetier.Logs.Info(chaine.Substring(0, chaine.Length - 2));
                }
            }
            return cptmodif;
        }

        /// <summary>
        /// Writes and logs the results for one article, sets its average and resets the running
        /// state. Returns the number of counted changes. Lines dated on or before dateexercice are
        /// skipped unless modifFinExercice is set. Invoiced transfer ids are appended to fac.
        /// </summary>
        private int SendModification(ContexteMetier ContexteMetier, long? no_article, long? no_magasin, List<Infos> detenplus, List<Infos> detmodif, ref int qtetotal, ref decimal valeurtotal, ref decimal dernierpa, decimal pampold, ParametrePATemporel ParametrePATemporel, DateTime dateexercice, int stock, List<long> fac)
        {
            // The new average starts at the old one, so nothing is sent unless the recalculated
            // value differs.
            decimal pamp = pampold;
            if (!no_article.HasValue)
                return 0;
            int cptmodif = 0;
            // Outflows that were never covered take the last purchase price and are then written
            // like any other priced line.
            foreach (Infos inf in detenplus)
                inf.NewPA = dernierpa;
            detmodif.AddRange(detenplus);
            //Modif des pa dans les mvts
            List<long> nodmie = new List<long>();
            List<long> nodcc = new List<long>();
            List<long> nomvtdet = new List<long>();
            if (no_article.HasValue && detmodif.Count > 0)
            {
                // All line updates of the article go into one Instructions batch, sent once below.
                Instructions ins = new Instructions();
                foreach (Infos inf in detmodif)
                {
                    // Older lines still counted in the totals during the replay; only their stored
                    // prices are left as they were.
                    if (!ParametrePATemporel.modifFinExercice && inf.DateValeurOrigine.Date <= dateexercice.Date)
                        continue;
                    // A line is counted and rewritten only when the recalculated price differs
                    // from the stored one.
                    if (inf.NewPA != inf.OldPA)
                    {
                        cptmodif++;
                        switch (inf.Type)
                        {
                            // detmvt lines, meaning type 1 and type 2 receptions that were
                            // repriced, store the price in pa.
                            case 1:
                            case 2:
                                ins.Add(new InsUpdateMagic("detmvt", new Field("pa", inf.NewPA), inf.No));
                                nodmie.Add(inf.No);
                                break;
                            case 4:
                            case 6:
                                // The full option also reprices the linked counterpart line,
                                // except on invoiced movements.
                                if (ParametrePATemporel.reclaculTransfertFull)
                                {
                                    if (!inf.IsFacturation)
                                    {
                                        // With FixePc set, only this line's paht changes; its pcf
                                        // and the counterpart stay as they are.
                                        if ((inf.Ps & SaisiePrix.FixePc) != SaisiePrix.FixePc)
                                        {
                                            // A missing pcf falls back to the new price.
                                            if (inf.Pcf == 0)
                                                inf.Pcf = inf.NewPA;
                                            // A second count for the counterpart change, so one
                                            // unfixed transfer line adds 2 to the result.
                                            cptmodif++;
                                            switch (inf.SousType)
                                            {
                                                // For ReceptionRet, this line gets the new pcf and
                                                // paht, and the counterpart's selling price pvht
                                                // becomes the new price.
                                                case TypeUniversalMvt.ReceptionRet:
                                                    ins.Add(new InsUpdateMagic("mvtdet", new Field("pcf", inf.Pcf), new Field("paht", inf.NewPA), inf.No));
                                                    ins.Add(new InsUpdateMagic("mvtdet", new Field("pvht", inf.NewPA), inf.No_MvtDetC));
                                                    break;
                                                // For EmissionRet, only this line is updated.
                                                case TypeUniversalMvt.EmissionRet:
                                                    ins.Add(new InsUpdateMagic("mvtdet", new Field("pcf", inf.Pcf), new Field("paht", inf.NewPA), inf.No));
                                                    break;
                                                default:
                                                    // Otherwise the selling price here and the purchase
                                                    // price of the counterpart become NewPA times
                                                    // CoefPa, rounded to TailleDecimal decimals. For
                                                    // example, 10 × 1.2 gives 12.
                                                    ins.Add(new InsUpdateMagic("mvtdet", new Field("pcf", inf.Pcf), new Field("paht", inf.NewPA), new Field("pvht", Math.Round(inf.NewPA * inf.CoefPa, ContexteMetier.UserParams.LocalComportement.TailleDecimal)), inf.No));
                                                    ins.Add(new InsUpdateMagic("mvtdet", new Field("pcf", inf.Pcf), new Field("paht", Math.Round(inf.NewPA * inf.CoefPa, ContexteMetier.UserParams.LocalComportement.TailleDecimal)), inf.No_MvtDetC));
                                                    break;
                                            }
                                            nomvtdet.Add(inf.No_MvtDetC);
                                        }
                                        else
                                            ins.Add(new InsUpdateMagic("mvtdet", new Field("paht", inf.NewPA), inf.No));
                                        nomvtdet.Add(inf.No);
                                    }
                                    else
                                    {
                                        // Invoiced lines are not changed: the earlier count is
                                        // undone and the id goes to fac for the final report.
                                        cptmodif--;
                                        fac.Add(inf.No);
                                    }
                                }
                                else
                                {
                                    // Without the full option, only this line's paht is rewritten.
                                    ins.Add(new InsUpdateMagic("mvtdet", new Field("paht", inf.NewPA), inf.No));
                                    nomvtdet.Add(inf.No);
                                }
                                break;
                            case 5:
                                // Sale lines keep their cost in pamp.
                                ins.Add(new InsUpdateMagic("detvte", new Field("pamp", inf.NewPA), inf.No));
                                nodcc.Add(inf.No);
                                break;
                        }
                    }
                }
                if (ins.Count > 0)
                {
                    // Sends the batch for replication scoped to this article's store, passed as a
                    // string.
                    ContexteMetier.SendToReplicateur(100, ins, Constantes.RepPriorities.CPNormal, Constantes.JobTypes.JtReplicateLocal, new string[] { no_magasin.ToString() });
                    if (nodmie.Count > 0)
                    {
                        string chaine = "";
                        //affichage des pas correctement modifiés
                        ContexteMetier.SQLReader(string.Format("SELECT distinct code_modele, n1.libelle, n2.libelle, n3.libelle, n4.libelle, lt.libelle, e.code_ent, col.libelle, ma.code_magasin, e.flag_type, e.date_ent\r\n" +
                            "FROM modele as m \r\n" +
                            "LEFT JOIN critmod as c USING(no_modele)\r\n" +
                            "LEFT JOIN niveau1 as n1 USING(no_niveau1)\r\n" +
                            "LEFT JOIN niveau2 as n2 USING(no_niveau2)\r\n" +
                            "LEFT JOIN niveau3 as n3 USING(no_niveau3)\r\n" +
                            "LEFT JOIN niveau4 as n4 USING(no_niveau4)\r\n" +
                            "LEFT JOIN article as a USING(no_critmod)\r\n" +
                            "LEFT JOIN magasin as ma USING(no_magasin)\r\n" +
                            "LEFT JOIN libtaille as lt USING(no_libtaille)\r\n" +
                            "LEFT JOIN detmvt as d USING(no_article)\r\n" +
                            "LEFT JOIN ligmvt as l USING(no_ligmvt)\r\n" +
                            "LEFT JOIN entmvt as e USING(no_entmvt)\r\n" +
                            "LEFT JOIN collection as col on(col.no_collection = e.no_collection)\r\n" +
                            "WHERE d.no_detmvt IN({0})\r\n" +
                            "ORDER BY e.date_ent, e.code_ent\r\n", StringSQL.GenerationIN(nodmie)), (data) =>
                           {
                               // The first row builds the header: the uppercased model code with
                               // its non-empty level labels, then the uppercased size label.
                               if (chaine == "")
                               {
                                   int i = 0;
                                   chaine = string.Format("{0}-{1} : ",
                                       TemplateObjet.API.FormatString.SansChaineVide(data.DataReader.GetString(i++).ToUpper(), data.DataReader.GetString(i++), data.DataReader.GetString(i++), data.DataReader.GetString(i++), data.DataReader.GetString(i++)),
                                       data.DataReader.GetString(i++).ToUpper());
                               }
                               // Columns 6 to 10 describe each line: flag type name in brackets,
                               // formatted code, uppercased collection, date and store code.
                               int j = 6;
                               chaine += string.Format("[{3}] {0} {1} {4:d} (mag : {2}), ",
                                   ProcedureFormatage.PCode(null, null, data.DataReader.GetInt64(j++)),
                                   data.DataReader.GetString(j++).ToUpper(),
                                   data.DataReader.GetInt32(j++),
                                   ((TypeMvt)data.DataReader.GetInt32(j++)).ToString(),
                                   data.DataReader.GetDateTime(j++)
                                   );
                           });
                        // Drops the trailing ", " after the last line.
                        ContexteMetier.Logs.Info(chaine.Substring(0, chaine.Length - 2));
                    }
                    if (nomvtdet.Count > 0)
                    {
                        string chaine = "";
                        //affichage des pas correctement modifiés
                        ContexteMetier.SQLReader(string.Format("SELECT distinct code_modele, n1.libelle, n2.libelle, n3.libelle, n4.libelle, lt.libelle, e.code_ent, col.libelle, ma.code_magasin, e.soustype, e.datevaleur\r\n" +
                            "FROM modele as m \r\n" +
                            "LEFT JOIN critmod as c USING(no_modele)\r\n" +
                            "LEFT JOIN niveau1 as n1 USING(no_niveau1)\r\n" +
                            "LEFT JOIN niveau2 as n2 USING(no_niveau2)\r\n" +
                            "LEFT JOIN niveau3 as n3 USING(no_niveau3)\r\n" +
                            "LEFT JOIN niveau4 as n4 USING(no_niveau4)\r\n" +
                            "LEFT JOIN article as a USING(no_critmod)\r\n" +
                            "LEFT JOIN magasin as ma USING(no_magasin)\r\n" +
                            "LEFT JOIN libtaille as lt USING(no_libtaille)\r\n" +
                            "LEFT JOIN mvtdet as d USING(no_article)\r\n" +
                            "LEFT JOIN mvtlig as l USING(no_mvtlig)\r\n" +
                            "LEFT JOIN mvtmagasin as e USING(no_mvtmagasin)\r\n" +
                            "LEFT JOIN collection as col on(col.no_collection = e.no_collection)\r\n" +
                            "WHERE d.no_mvtdet IN({0})\r\n" +
                            "ORDER BY e.datevaleur, e.code_ent\r\n", StringSQL.GenerationIN(nomvtdet)), (data) =>
                           {
                               if (chaine == "")
                               {
                                   int i = 0;
                                   chaine = string.Format("{0}-{1} : ",
                                       TemplateObjet.API.FormatString.SansChaineVide(data.DataReader.GetString(i++).ToUpper(), data.DataReader.GetString(i++), data.DataReader.GetString(i++), data.DataReader.GetString(i++), data.DataReader.GetString(i++)),
                                       data.DataReader.GetString(i++).ToUpper());
                               }
                               int j = 6;
                               chaine += string.Format("{3} {0} {1} {4:d} (mag : {2}), ",
                                   ProcedureFormatage.PCode(null, null, data.DataReader.GetInt64(j++)),
                                   data.DataReader.GetString(j++).ToUpper(),
                                   data.DataReader.GetInt32(j++),
                                   ((TypeUniversalMvt)data.DataReader.GetInt32(j++)).ToString(),
                                   data.DataReader.GetDateTime(j++)
                                   );
                           });
                        ContexteMetier.Logs.Info(chaine.Substring(0, chaine.Length - 2));
                    }
                    if (nodcc.Count > 0)
                    {
                        string chaine = "";
                        //affichage des pas correctement modifiés
                        ContexteMetier.SQLReader(string.Format("SELECT distinct code_modele, n1.libelle, n2.libelle, n3.libelle, n4.libelle, lt.libelle, l.no_ligvte, e.date_vte, ma.code_magasin, e.caisse\r\n" +
                            "FROM modele as m \r\n" +
                            "LEFT JOIN critmod as c USING(no_modele)\r\n" +
                            "LEFT JOIN niveau1 as n1 USING(no_niveau1)\r\n" +
                            "LEFT JOIN niveau2 as n2 USING(no_niveau2)\r\n" +
                            "LEFT JOIN niveau3 as n3 USING(no_niveau3)\r\n" +
                            "LEFT JOIN niveau4 as n4 USING(no_niveau4)\r\n" +
                            "LEFT JOIN article as a USING(no_critmod)\r\n" +
                            "LEFT JOIN magasin as ma USING(no_magasin)\r\n" +
                            "LEFT JOIN libtaille as lt USING(no_libtaille)\r\n" +
                            "LEFT JOIN detvte as d USING(no_article)\r\n" +
                            "LEFT JOIN ligvte as l USING(no_ligvte)\r\n" +
                            "LEFT JOIN entvte as e USING(no_entvte)\r\n" +
                            "WHERE d.no_detvte IN({0})\r\n" +
                            "ORDER BY e.date_vte, e.caisse\r\n", StringSQL.GenerationIN(nodcc)), (data) =>
                           {
                               if (chaine == "")
                               {
                                   int i = 0;
                                   chaine = string.Format("{0}-{1} : ",
                                       TemplateObjet.API.FormatString.SansChaineVide(data.DataReader.GetString(i++).ToUpper(), data.DataReader.GetString(i++), data.DataReader.GetString(i++), data.DataReader.GetString(i++), data.DataReader.GetString(i++)),
                                       data.DataReader.GetString(i++).ToUpper());
                               }
                               int j = 6;
                               chaine += string.Format("[Vente] {0} {1:d} (mag : {2} caisse {3}), ",
                                   ProcedureFormatage.PFormatNF525DocumentTicket(null, null, data.DataReader.GetInt64(j++)),
                                   data.DataReader.GetDateTime(j++),
                                   data.DataReader.GetInt32(j++),
                                   data.DataReader.GetInt32(j++)
                                   );
                           });
                        ContexteMetier.Logs.Info(chaine.Substring(0, chaine.Length - 2));
                    }
                }
            }
            //recalcul pa si pas bon // correspond au pa locaux
            pamp = Math.Round(qtetotal > 0 && valeurtotal > 0 ? Math.Abs(valeurtotal / qtetotal) : dernierpa, 4);
            // mise a jour article
            if (no_article.HasValue && pampold != pamp)
            {
                Fields allmodif = new Fields();
                // When the replayed stock or the article stock is not positive, both pa and pamp
                // become the last purchase price.
                if (qtetotal <= 0 || stock <= 0)
                {
                    allmodif.Add(new Field("pa", dernierpa));
                    pamp = dernierpa;
                }
                // Checked again because that fallback can bring the average back to the old value,
                // in which case nothing is sent.
                if (pampold != pamp)
                {
                    allmodif.Add(new Field("pamp", pamp));
                    // Only the article's own row is updated, as a single replicated instruction.
                    ContexteMetier.SendToReplicateur(new InsUpdateMagic("article", allmodif.ToArray(), no_article.Value), Constantes.RepPriorities.CPNormal, Constantes.JobTypes.JtReplicateLocal);
                    string chaine = "";
                    //affichage des pas correctement modifiés
                    ContexteMetier.SQLReader(string.Format("SELECT distinct code_modele, n1.libelle, n2.libelle, n3.libelle, n4.libelle, lt.libelle, code_magasin\r\n" +
                        "FROM modele as m \r\n" +
                        "LEFT JOIN critmod as c USING(no_modele)\r\n" +
                        "LEFT JOIN niveau1 as n1 USING(no_niveau1)\r\n" +
                        "LEFT JOIN niveau2 as n2 USING(no_niveau2)\r\n" +
                        "LEFT JOIN niveau3 as n3 USING(no_niveau3)\r\n" +
                        "LEFT JOIN niveau4 as n4 USING(no_niveau4)\r\n" +
                        "LEFT JOIN article as a USING(no_critmod)\r\n" +
                        "LEFT JOIN magasin as ma USING(no_magasin)\r\n" +
                        "LEFT JOIN libtaille as lt USING(no_libtaille)\r\n" +
                        "WHERE a.no_article IN({0})\r\n", no_article), (data) =>
                      {
                          if (chaine == "")
                          {
                              int i = 0;
                              chaine = string.Format("{0}-{1} : ",
                                  TemplateObjet.API.FormatString.SansChaineVide(data.DataReader.GetString(i++).ToUpper(), data.DataReader.GetString(i++), data.DataReader.GetString(i++), data.DataReader.GetString(i++), data.DataReader.GetString(i++)),
                                  data.DataReader.GetString(i++).ToUpper());
                          }
                          int j = 6;
                          chaine += string.Format("PAMP Fixé à {0:0.0000} (mag : {1}) à la place de {2:0.0000}",
                                  pamp,
                                  data.DataReader.GetInt32(j++),
                                  pampold
                                  );
                      });
                    ContexteMetier.Logs.Info(chaine);
                }
            }
            // Clears the per-article totals and lists so the next article replays from zero.
            qtetotal = 0;
            valeurtotal = 0;
            dernierpa = 0;
            detmodif.Clear();
            detenplus.Clear();
            return cptmodif;
        }

        /// <summary>
        /// One priced line of the replay. NewPA is the recalculated price, and OldPA is the price
        /// read from the database; the two are compared to decide whether to update.
        /// </summary>
        internal class Infos
        {
            public decimal NewPA;
            public decimal OldPA;
            /// <summary>
            /// Row id in the table chosen by Type: detmvt for 1 and 2, mvtdet for 4 and 6, detvte
            /// for 5.
            /// </summary>
            public long No;
            /// <summary>
            /// Type code taken from the combined query.
            /// </summary>
            public int Type;
            public int Qte;
            /// <summary>
            /// Id of the matching line in the linked store, found by the type 4 joins.
            /// </summary>
            public long No_MvtDetC;
            public bool IsFacturation;
            /// <summary>
            /// Multiplier from the new price to the counterpart price on transfers; defaults to 1.
            /// </summary>
            public decimal CoefPa = 1;
            /// <summary>
            /// Can be overwritten in SendModification when it is 0.
            /// </summary>
            public decimal Pcf;
            public SaisiePrix Ps;
            public PolitiquePrixCession PolitiquePrixCession;
            /// <summary>
            /// Value date of the entry that triggered the pricing; for replayed lines this is the
            /// later entry's date.
            /// </summary>
            public DateTime DateValeur = DateTime.MinValue;
            /// <summary>
            /// The line's own value date, compared with the fiscal year end in SendModification.
            /// </summary>
            public DateTime DateValeurOrigine = DateTime.MinValue;
            public TypeUniversalMvt SousType;

            /// <summary>
            /// Takes NewPA before OldPA; callers pass the new average first, then the stored paht.
            /// </summary>
            public Infos(decimal NewPA, decimal OldPA, long No, int Type, int Qte, long no_mvtdetc, bool isfacturation, decimal coef_pa, SaisiePrix ps, PolitiquePrixCession politiqueprixcession, decimal pcf, DateTime dateValeur, DateTime dateValeurOrigine, TypeUniversalMvt sousType)
            {
                this.NewPA = NewPA;
                this.OldPA = OldPA;
                this.No = No;
                this.Type = Type;
                this.Qte = Qte;
                No_MvtDetC = no_mvtdetc;
                IsFacturation = isfacturation;
                CoefPa = coef_pa;
                Ps = ps;
                PolitiquePrixCession = politiqueprixcession;
                Pcf = pcf;
                DateValeur = dateValeur;
                DateValeurOrigine = dateValeurOrigine;
                SousType = sousType;
            }
        }

        /// <summary>
        /// Prices one line at the current average, updates the running totals by ref, and appends
        /// the result to detmodif. Returns null, with no state change, when a negative quantity
        /// exceeds the stock on hand.
        /// </summary>
        private Infos _DefMiseJour(ContexteMetier ContexteMetier, List<Infos> detmodif, int qte, decimal paht, long no, int type, ref int qtetotal, ref decimal valeurtotal, ref decimal dernierpa, ref decimal newpas, long no_mvtdetc, bool isfacturation, decimal coef_pa, SaisiePrix ps, PolitiquePrixCession politiqueprixcession, decimal pcf, DateTime datevaleur, DateTime dateValeurOrigin, TypeUniversalMvt sousType)
        {
            // recalcul prix priges
            if (qte < 0 && Math.Abs(qte) <= qtetotal || qte > 0)
            {
                // A first inflow into empty stock takes the last purchase price, and any leftover
                // value is discarded.
                if (qte > 0 && qtetotal == 0)
                {
                    newpas = dernierpa;
                    valeurtotal = 0;
                }
                else
                    newpas = Math.Abs(Math.Round(valeurtotal / qtetotal, ContexteMetier.UserParams.LocalComportement.TailleDecimal));
                qtetotal = qtetotal + qte;
                valeurtotal = valeurtotal + newpas * qte;
                // Empty stock resets the value, so the next average starts from nothing rather
                // than from any rounding leftover.
                if (qtetotal == 0)
                    valeurtotal = 0;
                Infos inf = new Infos(newpas, paht, no, type, qte, no_mvtdetc, isfacturation, coef_pa, ps, politiqueprixcession, pcf, datevaleur, dateValeurOrigin, sousType);
                detmodif.Add(inf);
                return inf;
            }
            return null;
        }

        /// <summary>
        /// Replays pending outflows in their original order after stock was added, and removes each
        /// one that could be priced.
        /// </summary>
        private void _TraiementDetEnplus(ContexteMetier ContexteMetier, List<Infos> detenplus, List<Infos> detmodif, ref int qtetotal, ref decimal valeurtotal, ref decimal dernierpa, decimal pcf, DateTime dateValeur)
        {
            // Nothing pending means nothing to replay.
            if (detenplus.Count == 0)
                return;
            // Priced lines are removed after the loop because a list cannot be changed while it is
            // enumerated.
            List<Infos> suppr = new List<Infos>();
            foreach (Infos inf in detenplus)
            {
                decimal newpas = 0;
                // A replayed line is recorded with the current entry's pcf and date, but with its
                // own quantity, price, transfer fields and original date.
                if (_DefMiseJour(ContexteMetier, detmodif, inf.Qte, inf.OldPA, inf.No, inf.Type, ref qtetotal, ref valeurtotal, ref dernierpa, ref newpas, inf.No_MvtDetC, inf.IsFacturation, inf.CoefPa, inf.Ps, inf.PolitiquePrixCession, pcf, dateValeur, inf.DateValeur, inf.SousType) == null)
                    break;
                suppr.Add(inf);
            }
            foreach (Infos inf in suppr)
                detenplus.Remove(inf);
        }
    }
}
