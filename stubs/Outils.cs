// Stand-in for the maker's framework: formatting helpers, resources (no translation table here: the French
// text stays) and the log link.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RepGestionBase;

namespace RepGestionSQL
{
    public static class StringSQL
    {
        public static string FormatSQLDate(DateTime date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        /// <summary>
        /// "1,2,3"; NULL, which matches nothing, for an empty list.
        /// </summary>
        public static string GenerationIN(List<long> liste) => liste.Count == 0 ? "NULL" : string.Join(",", liste);
    }
}

namespace TemplateObjet.API
{
    public static class FormatString
    {
        public static string SansChaineVide(params string[] chaines) => string.Join(" ", chaines.Where(c => !string.IsNullOrEmpty(c)));
    }

    public static class ProcedureFormatage
    {
        public static string PCode(object a, object b, long code) => code.ToString(CultureInfo.InvariantCulture);
        public static string PFormatNF525DocumentTicket(object a, object b, long no) => no.ToString(CultureInfo.InvariantCulture);
    }
}

namespace RepCommon.Language
{
    public class LocalComportement
    {
        /// <summary>
        /// Decimals of the local currency.
        /// </summary>
        public int TailleDecimal = 2;
    }
}

namespace LoadResources
{
    public static class LoadPack
    {
        public static string ProductName => "norteRo";
        public static string Translate(string texte) => texte;
        public static string StringFormat(string format, params object[] args) => string.Format(format, args);
    }
}

namespace ralrifen_Systeme.Utilitaire
{
    public class SUlogInfo
    {
        private readonly Log _Log;
        private SUlogInfo(Log log) => _Log = log;

        public static SUlogInfo GetUlogInfo(Log log) => new SUlogInfo(log);

        /// <summary>
        /// The file the log is written to.
        /// </summary>
        public string GetLien() => _Log.Fichier;
    }
}
