-- Tables read and written by the scheduled tasks and the nightly purge, in their plainest form.
CREATE TABLE societe (date_exercice date, quarantaine integer);
CREATE TABLE magasin (no_magasin bigserial PRIMARY KEY, code_magasin integer);
CREATE TABLE collection (no_collection bigserial PRIMARY KEY, libelle text);
CREATE TABLE niveau1 (no_niveau1 bigserial PRIMARY KEY, libelle text);
CREATE TABLE niveau2 (no_niveau2 bigserial PRIMARY KEY, libelle text);
CREATE TABLE niveau3 (no_niveau3 bigserial PRIMARY KEY, libelle text);
CREATE TABLE niveau4 (no_niveau4 bigserial PRIMARY KEY, libelle text);
CREATE TABLE modele (no_modele bigserial PRIMARY KEY, code_modele text, no_niveau1 bigint, no_niveau2 bigint, no_niveau3 bigint, no_niveau4 bigint);
CREATE TABLE critmod (no_critmod bigserial PRIMARY KEY, no_modele bigint);
CREATE TABLE libtaille (no_libtaille bigserial PRIMARY KEY, libelle text);
-- stock_defectueux: defective stock, taken out by "Génération d'un bon de sortie à partir de stock défectueux".
CREATE TABLE article (no_article bigserial PRIMARY KEY, no_magasin bigint, no_critmod bigint, no_libtaille bigint, pa numeric, pamp numeric, pa_hc numeric, stock integer, stock_defectueux integer NOT NULL DEFAULT 0);

CREATE TABLE entmvt (no_entmvt bigserial PRIMARY KEY, no_magasin bigint, no_collection bigint, code_ent bigint, date_ent date, flag_type integer, keytlr integer, annulation boolean, t_lastmodif timestamp, quarantaine integer);
CREATE TABLE ligmvt (no_ligmvt bigserial PRIMARY KEY, no_entmvt bigint);
CREATE TABLE detmvt (no_detmvt bigserial PRIMARY KEY, no_ligmvt bigint, no_article bigint, pa numeric, pa_hc numeric, qt_liv integer, t_flag_type integer, t_maj integer, t_datevaleur date, t_lastmodif timestamp);

CREATE TABLE mvtent (no_mvtent bigserial PRIMARY KEY, politiqueprixcession integer, t_lastmodif timestamp, quarantaine integer);
CREATE TABLE mvtmagasin (no_mvtmagasin bigserial PRIMARY KEY, no_mvtent bigint, no_magasin bigint, no_magasinlien bigint, no_collection bigint, code_ent bigint, typeent integer, soustype integer, datevaleur date, keytlr integer, coef_pa numeric, annulation boolean);
CREATE TABLE mvtlig (no_mvtlig bigserial PRIMARY KEY, no_mvtmagasin bigint, no_critmod bigint);
CREATE TABLE mvtdet (no_mvtdet bigserial PRIMARY KEY, no_mvtlig bigint, no_article bigint, paht numeric, pcf numeric, pvht numeric, qt_mvt integer, t_sens integer, manuel integer, t_typeent integer, t_soustype integer, t_maj integer, t_datevaleur date, t_lastmodif timestamp);
CREATE TABLE facture (no_facture bigserial PRIMARY KEY, t_annulation boolean, t_lastmodif timestamp, quarantaine integer);
CREATE TABLE mvtmagasinfacture (no_mvtmagasinfacture bigserial PRIMARY KEY, no_mvtmagasin bigint, no_facture bigint);

CREATE TABLE entvte (no_entvte bigserial PRIMARY KEY, no_magasin bigint, date_vte date, caisse integer);
CREATE TABLE ligvte (no_ligvte bigserial PRIMARY KEY, no_entvte bigint, keytlr integer);
CREATE TABLE detvte (no_detvte bigserial PRIMARY KEY, no_ligvte bigint, no_article bigint, pamp numeric, qt_vte integer, maj integer, date_vte date, t_lastmodif timestamp);

CREATE TABLE operations (flag integer);
CREATE TABLE bon (no_bon bigserial PRIMARY KEY, date_emis date, date_retour date, type_bon integer);

CREATE TABLE entech (no_entech bigserial PRIMARY KEY, t_lastmodif timestamp, quarantaine integer);
CREATE TABLE entcde (no_entcde bigserial PRIMARY KEY, t_lastmodif timestamp, quarantaine integer);
CREATE TABLE entmvtbar (no_entmvtbar bigserial PRIMARY KEY, t_lastmodif timestamp, quarantaine integer);
CREATE TABLE entprixbar (no_entprixbar bigserial PRIMARY KEY, t_lastmodif timestamp, quarantaine integer);
CREATE TABLE entrecbar (no_entrecbar bigserial PRIMARY KEY, t_lastmodif timestamp, quarantaine integer);
CREATE TABLE enttrabar (no_enttrabar bigserial PRIMARY KEY, t_lastmodif timestamp, quarantaine integer);
CREATE TABLE soldeentete (no_soldeentete bigserial PRIMARY KEY, t_lastmodif timestamp, quarantaine integer);
CREATE TABLE soldeligne (no_soldeligne bigserial PRIMARY KEY, no_soldeentete bigint);
CREATE TABLE invent (no_invent bigserial PRIMARY KEY, t_lastmodif timestamp, quarantaine integer);
CREATE TABLE inventlig (no_inventlig bigserial PRIMARY KEY, no_invent bigint);
CREATE TABLE mailing (no_mailing bigserial PRIMARY KEY, t_lastmodif timestamp, quarantaine integer);
CREATE TABLE mailinglig (no_mailinglig bigserial PRIMARY KEY, no_mailing bigint);

-- Reference dates of the scheduled tasks (CronTache.GetDateRef / InserDateRef).
CREATE TABLE cron_dateref (code text PRIMARY KEY, date_ref timestamptz);
